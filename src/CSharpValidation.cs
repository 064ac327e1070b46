/*
 * Validates a batch of lodgement documents by finding consumer and validator classes at run time
 * through reflection, building namespace, class and assembly names from form type, sub-form type,
 * financial year and request type. The list-level Validate treats the first document as the main
 * form and creates a cross-form container for it when a container type is found. It then runs the
 * per-document Validate on each document, which parses the payload with a consumer and passes the
 * parsed report to a form validator. Parsed reports are placed into the container, which is then
 * given to the cross-form validators. Validation messages and caught exceptions are added as
 * ValidationError entries to the caller's shared list.
 */
using Au.Gov.Sbr.Xbrl.Document;
using Common;
using DataContracts;
using DocumentInterfaces;
using SBRLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace SBRLodge_Service
{
    public class CSharpValidation
    {
        /// <summary>
        /// The first document is the main form, and its form and sub-form type choose the
        /// cross-form container and validators. A null year falls back to the current financial
        /// year. sbrDocs must not be null, because Count is read before any check.
        /// </summary>
        public static void Validate(List<ExtendedSBRDocument> sbrDocs, int? year, List<ValidationError> sbrValidationErrors, string requestType)
        {
            Logger.Log.Debug("CSharpValidation.Validate called.");

            string mainFormType = null;
            string mainSubFormType = null;
            object crossFormData = null;
            bool type2CrossFormUsed = false;
            ExtendedSBRDocument mainSBRDoc = null;
            int financialYear = year.HasValue ? year.Value : CommonUtils.CurrentFinancialYear();
            if(sbrDocs.Count > 0)
            {
                mainSBRDoc = sbrDocs[0];
                mainFormType = mainSBRDoc.InstanceMapping.FormType;
                mainSubFormType = mainSBRDoc.InstanceMapping.SubFormType;

                // type2CrossFormUsed tells later steps which shape the container has. False means
                // a generated class with named parent and child fields, and true means a
                // collection of BusinessDocument entries. crossFormData stays null when neither
                // lookup finds a type.
                crossFormData = CSharpValidation.GetCrossFormData(mainFormType, mainSubFormType, financialYear, out type2CrossFormUsed);               
            }
			object mainFormData = null;
            bool hasStandaloneSchedule = false;
            // Every document, including the main one, is first validated on its own. The value
            // returned is then placed in the container.
            foreach(ExtendedSBRDocument sbrDoc in sbrDocs)
            {
                if(sbrDoc != null)
                {
                    // The value returned is normally the consumer's parsed report. When the
                    // consumer itself reported errors it is the consumer object instead, and that
                    // object is what gets stored below.
                    object formData = CSharpValidation.Validate(sbrDoc.InstanceMapping.FormType, sbrDoc.InstanceMapping.SubFormType, financialYear, sbrValidationErrors, sbrDoc, crossFormData, isStandalone: sbrDoc.InstanceMapping.IsStandaloneSchedule, requestType: requestType);

                    if(crossFormData != null && formData != null)
                    {
                        // Documents sharing the main form type act as the parent. With a
                        // collection container the parent is kept aside in mainFormData. Otherwise
                        // it is written to a public field named from the lower-cased form type
                        // plus ParentDocument, so form type IITR sets iitrParentDocument.
                        if(sbrDoc.InstanceMapping.FormType == mainFormType)
                        {
                            if(type2CrossFormUsed)
                            {
                                mainFormData = formData;
                            }
                            else
                            {
                                crossFormData.GetType().GetField(sbrDoc.InstanceMapping.FormType.ToLower() + "ParentDocument").SetValue(crossFormData, formData);
                            }
                        }
                        else
                        {
                            PopulateCrossFormChildren(type2CrossFormUsed, sbrDoc, formData, crossFormData);
                        }
                    }
                }
                else
                {
                    // A null entry in the list is counted as a standalone schedule rather than
                    // validated.
                    hasStandaloneSchedule = true;
                }
            }
            // Both cross-form passes receive the same container and main report. The form-level
            // validator runs before the locator-based validators.
            if(crossFormData != null || (mainFormData != null && !hasStandaloneSchedule))
            {
                CrossFormValidate(mainFormType, mainSubFormType, financialYear, mainSBRDoc, sbrValidationErrors, mainFormData, crossFormData, type2CrossFormUsed);
                CrossFormValidateByLocator(sbrValidationErrors, mainFormType, mainSubFormType, financialYear, crossFormData, mainFormData, mainSBRDoc);                
            }
            Logger.Log.Debug("CSharpValidation.Validate finished.");
        }

        /// <summary>
        /// Looks up a CrossFormLocator type in the main form's cross-form namespace and assembly,
        /// and an ICrossFormValidator interface in the same assembly. For each child in the
        /// container, the locator's non-public static LocateCrossFormValidatorFor picks a validator
        /// from that child and the main report. Each validator found has its ValidateCrossFormRules
        /// output recorded under form type crossForm. If any type or method is missing, the pass is
        /// skipped without logging.
        /// </summary>
        private static void CrossFormValidateByLocator(List<ValidationError> sbrValidationErrors, string mainFormType, string mainSubFormType, int financialYear, object crossFormData, object mainFormData, ExtendedSBRDocument mainSBRDoc)
        {
            Type crossFormLocatorType = CSharpValidation.GetCrossFormLocatorType(mainFormType, mainSubFormType, financialYear);
            if(crossFormLocatorType != null)
            {
                Type iCrossFormValidatorType = Type.GetType("Ato.CD.Inbound.Shared.ICrossFormValidator, " + GetValidatorAssemblyName(mainFormType, financialYear));
                if(iCrossFormValidatorType != null)
                {
                    MethodInfo validateMethod = iCrossFormValidatorType.GetMethod("ValidateCrossFormRules", new Type[0]);
                    if(validateMethod != null)
                    {
                        MethodInfo locatorMethod = crossFormLocatorType.GetMethod("LocateCrossFormValidatorFor", BindingFlags.NonPublic | BindingFlags.Static);
                        if(locatorMethod != null)
                        {
                            // Children are only visited when the container exposes Count; without
                            // it the count is 0 and the loop does nothing.
                            int count = GetChildCount(crossFormData);
                             for(int i = 0; i < count; ++i)
                            {
                                object childCrossForm = GetChild(crossFormData, i);
                                object iCrossFormValidatorInstance = locatorMethod.Invoke(null, new object[] {childCrossForm, mainFormData});
                                if(iCrossFormValidatorInstance != null)
                                {
                                    // An exception from one validator is recorded with code
                                    // EXTRA-ERR-CODE6, and the loop carries on with the next
                                    // child.
                                    try
                                    {
                                        List<ProcessMessageDocument> errors = (List<ProcessMessageDocument>)validateMethod.Invoke(iCrossFormValidatorInstance, new object[] {});
                                        CSharpValidation.GetErrorsFromProcessMessageDocumentList(sbrValidationErrors, "crossForm", mainSBRDoc.InstanceMapping, errors, mainSBRDoc.payload);
                                    }
                                    catch(Exception e)
                                    {
                                        if(sbrValidationErrors != null)
                                        {
                                            sbrValidationErrors.Add(InstanceHelper.GetValidationErrorFromException(mainSBRDoc.InstanceMapping.FormType, mainSBRDoc.InstanceMapping, e, string.Empty, "EXTRA-ERR-CODE6", true, false, mainSBRDoc.payload));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The index is passed to the container's indexer. Returns null
        /// when the container has no indexer.
        /// </summary>
        private static object GetChild(object crossFormData, int index)
        {
            MethodInfo childItemMethod = crossFormData.GetType().GetMethod("get_Item");
            if (childItemMethod != null)
            {
                return childItemMethod.Invoke(crossFormData, new object[] { index });
            }
            return null;
        }

        /// <summary>
        /// Reads Count by reflection and parses its string form into an int. Returns 0 when the
        /// container type has no public Count property.
        /// </summary>
        private static int GetChildCount(object crossFormData)
        {
            PropertyInfo propertyInfo = crossFormData.GetType().GetProperty("Count");
            if(propertyInfo != null)
            {
                return int.Parse(propertyInfo.GetValue(crossFormData, new object[] { }).ToString());
            }
            return 0;
        }

        /// <summary>
        /// Adds the parsed report of a non-main document to the container. For a collection
        /// container it wraps the report in a new child object, sets DocumentName to the
        /// upper-cased form type and ConsumedReport to the report, then calls the container's Add.
        /// For a generated container it appends to the field named from the lower-cased form type
        /// plus ChildDocuments, so RS gives rsChildDocuments. When that field is null it first
        /// creates a List of the report's run-time type.
        /// </summary>
        private static void PopulateCrossFormChildren(bool type2CrossFormUsed, ExtendedSBRDocument sbrDoc, object formData, object crossFormData)
        {
            if(type2CrossFormUsed)
            {
                Type childType = CSharpValidation.GetCrossFormChildType();
                if (childType != null)
                {
                    object elem = Activator.CreateInstance(childType);
                    CSharpValidation.SetCrossFormChildProperty(elem, "DocumentName", sbrDoc.InstanceMapping.FormType.ToUpper());
                    CSharpValidation.SetCrossFormChildProperty(elem, "ConsumedReport", formData);
                    crossFormData.GetType().GetMethod("Add").Invoke(crossFormData, new object[] { elem });
                }
                else
                {
                    Logger.Log.Error("Error in PopulateCrossFormChildren: Unable to find cross form child type.");
                }
            }
            else
            {
                string fieldName = sbrDoc.InstanceMapping.FormType.ToLower() + "ChildDocuments";

                FieldInfo field = crossFormData.GetType().GetField(fieldName);
                if(field != null)
                {
                    object childDocs = field.GetValue(crossFormData);
                    if (childDocs == null)
                    {
                        Type type = typeof(List<>);
                        Type[] args = { formData.GetType() };
                        Type genType = type.MakeGenericType(args);
                        childDocs = Activator.CreateInstance(genType);
                        field.SetValue(crossFormData, childDocs);
                    }
                    else
                    {
                        Logger.Log.Error("Error in PopulateCrossFormChildren: Unable to find cross form child documents for " + sbrDoc.InstanceMapping.FormType);
                    }
                    // Add is resolved on the list's run-time type, so later reports must match the
                    // element type chosen when the list was created.
                    childDocs.GetType().GetMethod("Add").Invoke(childDocs, new object[] { formData });
                }
                else
                {
                    Logger.Log.Error("Error in PopulateCrossFormChildren: Unable to find cross form child documents for " + sbrDoc.InstanceMapping.FormType);
                }
            }
        }

        /// <summary>
        /// Sets a property through its set_ accessor method. A missing accessor or a value of the
        /// wrong type throws inside the try, is logged, and leaves the property unset.
        /// </summary>
        private static void SetCrossFormChildProperty(object crossFormChild, string name, object value)
        {
            try
            {
                crossFormChild.GetType().GetMethod("set_" + name).Invoke(crossFormChild, new object[] { value });
            }
            catch(Exception e)
            {
                Logger.Log.Error("Error in SetCrossFormChildProperty", e);
            }
        }

        /// <summary>
        /// Prefers a year-specific generated container (type 1) and falls back to the shared
        /// collection type (type 2). The out flag is true whenever the type 1 lookup returns null,
        /// even if the type 2 lookup also fails and null is returned.
        /// </summary>
        private static object GetCrossFormData(string mainFormType, string mainSubFormType, int financialYear, out bool type2CrossFormUsed)
        {
            object crossFormData = null;
            Type crossFormType = CSharpValidation.GetType1CrossFormType(mainFormType, mainSubFormType, financialYear);
            if(crossFormType == null)
            {
                type2CrossFormUsed = true;
                crossFormType = CSharpValidation.GetType2CrossFormType(mainFormType);
            }
            else
            {
                type2CrossFormUsed = false;
            }
            if(crossFormType != null)
            {
                crossFormData = Activator.CreateInstance(crossFormType);
            }
            return crossFormData;
        }

        /// <summary>
        /// Type.GetType with an assembly-qualified name returns null when the type or assembly
        /// cannot be loaded.
        /// </summary>
        private static Type GetCrossFormChildType()
        {
            return Type.GetType("VaTS.BusinessDocument, ATOCommonCSharp");
        }

        /// <summary>
        /// Wrapping the lower-cased form type in commas makes Contains match a whole list entry, so
        /// tr cannot match inside ctr. The listed return forms never get a type 1 container. Only
        /// IITR builds a name: namespace, then form type, then year, then Crossform, so IITR for
        /// 2020 ends in IITR2020Crossform.
        /// </summary>
        private static Type GetType1CrossFormType(string mainFormType, string mainSubFormType, int financialYear)
        {
            if(",ctr,ptr,trt,smsfar,fitr,".Contains("," + mainFormType.ToLower() + ","))
            {
                return null;
            }
            else if(",iitr,".Contains("," + mainFormType.ToLower() + ","))
            {
                return Type.GetType(CSharpValidation.GetCrossFormValidatorNamespaceName(mainFormType, mainSubFormType, financialYear) + mainFormType + financialYear + "Crossform, " + CSharpValidation.GetValidatorAssemblyName(mainFormType, financialYear));
            }
            return null;
        }

        /// <summary>
        /// Type 2 covers the same return forms plus chtwthhld. Any other form without a type 1
        /// container gets no container at all.
        /// </summary>
        private static Type GetType2CrossFormType(string mainFormType)
        {
            if(",ctr,ptr,trt,smsfar,fitr,chtwthhld,".Contains("," + mainFormType.ToLower() + ","))
            {
                return Type.GetType("VaTS.BusinessDocumentCollection, ATOCommonCSharp");
            }
            return null;
        }

        /// <summary>
        /// Loads the consumer class from the validator assembly and parses the document. DDAdd,
        /// DDCancel, CUREL, CUDTL and CUADDR are parsed from the saved XML payload through
        /// Consume(Stream, bool) and report errors through ErrorMessages. Other forms use
        /// Consume(SBRDocument, bool, out List). If the consumer reports any error, the consumer
        /// instance is returned and form validation is skipped. Otherwise the parsed report goes to
        /// CallFormValidator and is returned. A consumer type that cannot be found yields null with
        /// no error added. Any exception becomes a single error with code EXTRA-ERR-CODE4.
        /// </summary>
        public static object Validate(string formType, string subFormType, int year, List<ValidationError> sbrValidationErrors, ExtendedSBRDocument sbrDoc, object crossFormObject, bool? isXbrl = null, bool isStandalone = false, string requestType = "")
        {
            object consumedReport = null;
            try
            {
                List<ProcessMessageDocument> consumerErrors = new List<ProcessMessageDocument>();

                string formClassNamespace = CSharpValidation.GetValidatorNamespaceName(formType, subFormType, requestType, year);
                string validatorAssemblyName = CSharpValidation.GetValidatorAssemblyName(formType, year, requestType);
                Type consumerType = Type.GetType(CSharpValidation.GetConsumerClassName(formClassNamespace, formType, year, requestType) + ", " + validatorAssemblyName);

                if(consumerType != null)
                {
                    MethodInfo consumeMethod;
                    if(formType == "DDAdd" || formType == "DDCancel" || formType == "CUREL" || formType == "CUDTL" || formType == "CUADDR")
                    {
                        consumeMethod = consumerType.GetMethod("Consume", new Type[] { typeof(System.IO.Stream), typeof(bool) });
                        if(consumeMethod != null)
                        {
                            object ddConsumer = Activator.CreateInstance(consumerType);
                            // The payload is saved into a memory stream that is handed to the
                            // consumer. The stream is disposed only after the consumer's error
                            // list has been read.
                            using(MemoryStream stream = new MemoryStream())
                            {
                                sbrDoc.payload.Save(stream);
                                consumedReport = consumeMethod.Invoke(ddConsumer, new object[] { stream, true });
                                // ErrorMessages is only read when parsing produced a report. A
                                // null report falls through and null is returned.
                                if (consumedReport != null)
                                {
                                    consumeMethod = ddConsumer.GetType().GetMethod("get_ErrorMessages");
                                    if (consumeMethod != null)
                                    {
                                        consumerErrors = (List<ProcessMessageDocument>)consumeMethod.Invoke(ddConsumer, new object[] { });
                                        if (CSharpValidation.GetErrorsFromProcessMessageDocumentList(sbrValidationErrors, sbrDoc.InstanceMapping.FormType, sbrDoc.InstanceMapping, consumerErrors, sbrDoc.payload))
                                        {
                                            return ddConsumer;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        consumeMethod = consumerType.GetMethod("Consume", new Type[] { typeof(Au.Gov.Sbr.Xbrl.Document.SBRDocument), typeof(bool), typeof(List<ProcessMessageDocument>).MakeByRefType() });
                        if(consumeMethod != null)
                        {
                            object consumerObject = Activator.CreateInstance(consumerType);
                            // Invoke copies the out argument back into the parameters array, so
                            // the consumer's error list is read from index 2 after the call.
                            object[] parameters = new object[] { sbrDoc.SbrDocument, false, null };
                            consumedReport = consumeMethod.Invoke(consumerObject, parameters);
                            consumerErrors = (List<ProcessMessageDocument>)parameters[2];
                            if (CSharpValidation.GetErrorsFromProcessMessageDocumentList(sbrValidationErrors, sbrDoc.InstanceMapping.FormType, sbrDoc.InstanceMapping, consumerErrors, sbrDoc.payload))
                            {
                                return consumerObject;
                            }
                        }
                    }

                    if(consumedReport != null)
                    {
                        CSharpValidation.CallFormValidator(validatorAssemblyName, formType, year, formClassNamespace, sbrValidationErrors, sbrDoc, isXbrl, isStandalone, consumedReport, requestType);
                    }
                }
            }
            catch (Exception e)
            {
                sbrValidationErrors?.Add(InstanceHelper.GetValidationErrorFromException(sbrDoc.InstanceMapping.FormType, sbrDoc.InstanceMapping, e, string.Empty, "EXTRA-ERR-CODE4", true, false, sbrDoc.payload));
            }
            return consumedReport;
        }

        /// <summary>
        /// Namespace for consumer and validator classes. DDAdd and DDCancel add the upper-cased
        /// form type, Request and the year, so DDAdd for 2021 ends in DDADDRequest2021 plus a dot.
        /// Form types starting with CHTWTHHLD that have sub-form TT get a TFN suffix. All other
        /// forms use the form type as given.
        /// </summary>
        private static string GetValidatorNamespaceName(string formType, string subFormType, string requestType, int year)
        {
            string namespaceName;
            if(formType == "DDAdd" || formType == "DDCancel")
            {
                namespaceName = "Ato.EN.IntegrationServices.CodeGeneration" + formType.ToUpper() + "Request" + year + ".";
            }
            else if(formType.StartsWith("CHTWTHHLD") && subFormType == "TT")
            {
                namespaceName = "Ato.EN.IntegrationServices.CodeGeneration" + formType + "TFN.";
            }
            else 
            {
                namespaceName = "Ato.EN.IntegrationServices.CodeGeneration" + formType + ".";
            }
            return namespaceName;
        }

        /// <summary>
        /// Namespace for cross-form types. For the forms in the first list, a year of 2019 or later
        /// is pinned to 2018. The return forms get the Inbound prefix with the year and, from 2018,
        /// a 02 suffix, so CTR for 2020 ends in CTR202002 plus a dot. CHTWTHHLD splits by sub-form
        /// into TFN and Annual namespaces, and other forms use the code-generation namespace.
        /// </summary>
        private static string GetCrossFormValidatorNamespaceName(string formType, string subFormType, int year)
        {
            string namespaceName = null;
            if (",rdtis,rs,cgnft,cgts,chtwthhld,chtwthhldben,dids,dis,fter,iee,nrfi,pss,".Contains("," + formType.ToLower() + ",") && year >= 2019)
            {
                year = 2018;
            }


            if (",ctr,ptr,trt,smsfar,fitr,".Contains(formType.ToLower()))
            {
                namespaceName = "Ato.CD.Inbound." + formType + year;
                if (year >= 2018)
                {
                    namespaceName += "02";
                }
                namespaceName += ".";
            }
            else if(",chtwthhld,".Contains(formType.ToLower()))
            {
                if (subFormType.Equals("TT"))
                {
                    namespaceName = "Ato.CD.Inbound." + formType + year + ".TFN.";
                }
                else
                {
                    namespaceName = "Ato.CD.Inbound." + formType + year + ".Annual.";
                }
            }
            else
            {
                namespaceName = "Ato.EN.IntegrationServices.CodeGeneration" + formType + ".";
            }
            return namespaceName;
        }

        /// <summary>
        /// Builds the assembly name. Several forms pin years from 2019 to 2018, and CGLS, WRE and
        /// LS pin years from 2018 to 2017, so one assembly serves the later years. DDAdd, DDCancel,
        /// CUDTL and CUADDR get a fixed name ending in Validator, and CUREL adds AddRemove and the
        /// year. Other forms use the Inbound prefix, the upper-cased form type and the year, with
        /// Validator and 02 suffixes chosen by list. FBT for 2018 gives FBT201802Validator, FBT for
        /// 2019 gives FBT201902, and CHTWTHHLDBEN for 2020 shares CHTWTHHLD2018.
        /// </summary>
        private static string GetValidatorAssemblyName(string formType, int year, string requestType = "")
        {
            // The form type is lower-cased first, so every later comparison is against a
            // lower-cased literal.
            formType = formType.ToLower();

            if (",rdtis,rs,cgnft,cgts,chtwthhld,chtwthhldben,dids,dis,fter,iee,nrfi,pss,curel,".Contains("," + formType + ",") && year >= 2019)
            {
                year = 2018;
            }

            if (formType == "DDAdd".ToLower() || formType == "DDCancel".ToLower() ||
                formType == "CUDTL".ToLower() || formType == "CUADDR".ToLower())
            {
                return formType.ToUpper() + "Validator";
            }
            else if (formType == "CUREL".ToLower())
            {
                return formType.ToUpper() + "AddRemove" + year;
            }
            else
            {
                if(",cgls,wre,ls,".Contains("," + formType + ",") && year >= 2018)
                {
                    year = 2017;
                }

                if(formType == "chtwthhldben")
                {
                    formType = "chtwthhld";
                }

                string assemblyName = "Ato.CD.Inbound." + formType.ToUpper() + year.ToString();
                if(",dids,iitr,nrfi,wre,ddctns,rntlprpty,".Contains("," + formType + ","))
                {
                    assemblyName += "Validator";
                }
                if(",cgls,cgnft,cgts,ctr,dis,fbt,fitr,fter,ids,iee,pss,ptr,rdtis,rs,smsfar,trt,trtami,ls,".Contains("," + formType + ","))
                {
                    assemblyName += "02";
                }
                if(",fbt,".Contains("," + formType + ",") && year <= 2018)
                {
                    assemblyName += "Validator";
                }
                return assemblyName;
            }
        }

        /// <summary>
        /// Consumer class name inside the namespace. Year pinning mirrors the assembly name so
        /// class and assembly agree, and FBT years up to 2017 become 2017. DDAdd and DDCancel keep
        /// their original casing and add the year and XmlConsumer. CUDTL and CUADDR carry no year,
        /// and CUREL appends requestType. All others are the upper-cased form type, the year and
        /// Consumer, so RS for 2021 gives RS2018Consumer.
        /// </summary>
        private static string GetConsumerClassName(string namespaceName, string formType, int year, string requestType)
        {
            string formTypeOriginal = formType;
            formType = formType.ToLower();

            if (",rdtis,rs,cgnft,cgts,chtwthhld,chtwthhldben,dids,dis,fter,iee,nrfi,pss,curel,".Contains("," + formType + ",") && year >= 2019)
            {
                year = 2018;
            }

            if (formType == "DDAdd".ToLower() || formType == "DDCancel".ToLower())
            {
                return namespaceName + formTypeOriginal + year + "XmlConsumer";
            }
            if (formType == "CUDTL".ToLower() || formType == "CUADDR".ToLower())
            {
                return namespaceName + formTypeOriginal + "XmlConsumer";
            }
            else if (formType == "CUREL".ToLower())
            {
                return namespaceName + formType.ToUpper() + "AddRemove" + year + "XmlConsumer" + requestType;
            }
            else
            {
                if (formType == "fbt" && year <= 2017)
                {
                    year = 2017;
                } 
                else if(",cgls,wre,ls,".Contains("," + formType + ",") && year >= 2018)
                {
                    year = 2017;
                }
                return namespaceName + formType.ToUpper() + year.ToString() + "Consumer";
            }
        }

        /// <summary>
        /// Validator class name, with the same year pinning as the assembly name. CUREL appends
        /// requestType, and CUDTL and CUADDR carry no year.
        /// </summary>
        private static string GetValidatorClassName(string formType, int year, string namespaceName, string requestType)
        {
            string formTypeOriginal = formType;
            formType = formType.ToLower();

            if (",rdtis,rs,cgnft,cgts,chtwthhld,chtwthhldben,dids,dis,fter,iee,nrfi,pss,curel,".Contains("," + formType + ",") && year >= 2019)
            {
                year = 2018;
            }

            if(",cgls,wre,ls,".Contains("," + formType + ",") && year >= 2018)
            {
                year = 2017;
            }

            if (formType == "DDAdd".ToLower() || formType == "DDCancel".ToLower())
            {
                return namespaceName + formTypeOriginal + year.ToString() + "Validator";
            }
            else if (formType == "CUREL".ToLower())
            {
                return namespaceName + formType.ToUpper() + "AddRemove" + year + "Validator" + requestType;
            }
            else if (formType == "CUDTL".ToLower() ||
                    formType == "CUADDR".ToLower())
            {
                return namespaceName + formTypeOriginal + "Validator";
            }
            else
            {
                return namespaceName + formType.ToUpper() + year.ToString() + "Validator";
            }
        }

        /// <summary>
        /// Loads the validator class and constructs it with three fixed constructor arguments.
        /// ValidateReport taking only the parsed report is tried first, with exceptions tagged
        /// EXTRA-ERR-CODE2. Failing that, ValidateReport(report, bool) is used, passing isXbrl when
        /// it has a value and isStandalone otherwise, with exceptions tagged EXTRA-ERR-CODE3.
        /// Exceptions thrown while finding or constructing the validator propagate to the caller's
        /// catch.
        /// </summary>
        private static void CallFormValidator(string validatorAssemblyName, string formType, int year, string namespaceName, List<ValidationError> sbrValidationErrors, ExtendedSBRDocument sbrDoc, bool? isXbrl, bool isStandalone, object consumedReport, string requestType)
        {
            Type validatorType = Type.GetType(CSharpValidation.GetValidatorClassName(formType, year, namespaceName, requestType) + ", " + validatorAssemblyName);
            object validatorInstance = Activator.CreateInstance(validatorType, new object[] { 20, 4096, "EMPTY" });

            MethodInfo validateMethod = validatorType.GetMethod("ValidateReport", new Type[] { consumedReport.GetType() });
            object[] parameters = null;
            string extraCode = string.Empty;
            if (validateMethod != null)
            {
                parameters = new object[] { consumedReport };
                extraCode = "EXTRA-ERR-CODE2";
            }
            else
            {
                validateMethod = validatorInstance.GetType().GetMethod("ValidateReport", new Type[] { consumedReport.GetType(), typeof(bool) });
                parameters = new object[] { consumedReport, isXbrl.HasValue ? isXbrl : isStandalone };
                extraCode = "EXTRA-ERR-CODE3";
            }

            if (validateMethod != null)
            {
                try
                {
                    List<ProcessMessageDocument> errors = (List<ProcessMessageDocument>)validateMethod.Invoke(validatorInstance, parameters);
                    CSharpValidation.GetErrorsFromProcessMessageDocumentList(sbrValidationErrors, sbrDoc.InstanceMapping.FormType, sbrDoc.InstanceMapping, errors, sbrDoc.payload);
                }
                catch (Exception e)
                {
                    if(sbrValidationErrors != null)
                    {
                        sbrValidationErrors.Add(InstanceHelper.GetValidationErrorFromException(sbrDoc.InstanceMapping.FormType, sbrDoc.InstanceMapping, e, string.Empty, extraCode, true, false, sbrDoc.payload));
                    }
                }
            }
            else
            {
                Logger.Log.Error("Error in CallFormValidator: Unable to find validate method for form " + sbrDoc.InstanceMapping.FormType);
            }
        }
        
        /// <summary>
        /// Converts each ProcessMessageDocument into a ValidationError tagged with the lower-cased
        /// form type, copying its parameters into a dictionary keyed by identifier. A repeated
        /// identifier keeps the first value and logs a warning. Returns true when at least one
        /// message was present, which the per-document Validate uses to stop before form
        /// validation. A null list adds nothing and returns false.
        /// </summary>
        private static bool GetErrorsFromProcessMessageDocumentList(List<ValidationError> sbrValidationErrors, string formType, FormObject instanceMapping, List<ProcessMessageDocument> errors, System.Xml.Linq.XElement xbrl)
        {
            if(errors != null)
            {
                foreach(ProcessMessageDocument error in errors)
                {
                    Dictionary<string, string> dictParameters = new Dictionary<string, string>();
                    if(error.Parameters != null)
                    {
                        foreach(IParameters param in (List<IParameters>)error.Parameters)
                        {
                            if(!dictParameters.ContainsKey(param.getIdentifier()))
                            {
                                dictParameters.Add(param.getIdentifier(), param.getText());
                            }
                            else
                            {
                                Logger.Log.Warn("Warning in GetErrorsFromProcessMessageDocumentList: param " + param.getIdentifier() + " already exists in error " + error.Code);
                            }
                        }
                    }

                    sbrValidationErrors.Add(new ValidationError(error.Code, error.Code, null, null, error.Description, error.LongDescription, dictParameters, error.SeverityAsString, new List<string>() { error.Location }, new List<string>(), formType.ToLower(), instanceMapping, xbrl));
                }
                return errors.Count > 0;
            }
            return false;
        }

        /// <summary>
        /// Runs the form-level cross-form validator named from the main form type and year. With a
        /// collection container, CHTWTHHLD wraps the main report and every child entry into one
        /// BusinessDocument passed to a non-public constructor. Other forms pass the main report
        /// and container to a public constructor, and the validate method then takes no arguments.
        /// With a generated container the constructor gets Type.Missing, so its optional parameter
        /// takes its default, and the container is passed to the validate method. Errors are
        /// recorded under crossForm, and exceptions get EXTRA-ERR-CODE5.
        /// </summary>
        public static void CrossFormValidate(string mainFormType, string mainSubFormType, int year, ExtendedSBRDocument mainSbrDoc, List<ValidationError> sbrValidationErrors, object mainFormData, object crossFormObject, bool type2CrossFormUsed)
        {
            Type crossFormValidatorType = Type.GetType(CSharpValidation.GetCrossFormValidatorClassName(mainFormType, year, CSharpValidation.GetCrossFormValidatorNamespaceName(mainFormType, mainSubFormType, year)) + ", " + CSharpValidation.GetValidatorAssemblyName(mainFormType, year));
            if(crossFormValidatorType != null)
            {
                object validatorInstance;
                MethodInfo validateMethod;
                object[] parameters;
                if(type2CrossFormUsed)
                {
                    if(mainFormType.Equals("CHTWTHHLD"))
                    {
                        VaTS.BusinessDocument chtwthhld = new VaTS.BusinessDocument();
                        chtwthhld.ConsumedReport = mainFormData;
                        chtwthhld.ChildDocuments = new VaTS.BusinessDocumentCollection();
                        if(crossFormObject is VaTS.BusinessDocumentCollection)
                        {
                            // Entries are added to the newly created ChildDocuments collection, so
                            // the container itself is not changed.
                            foreach(VaTS.BusinessDocument bd in (VaTS.BusinessDocumentCollection)crossFormObject)
                            {
                                ((List<VaTS.BusinessDocument>)chtwthhld.ChildDocuments).Add(bd);
                            }
                        }

                        validatorInstance = Activator.CreateInstance(crossFormValidatorType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.OptionalParamBinding | BindingFlags.CreateInstance, null, new object[] { chtwthhld }, null);
                    }
                    else
                    {
                        validatorInstance = Activator.CreateInstance(crossFormValidatorType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.OptionalParamBinding | BindingFlags.CreateInstance, null, new object[] { mainFormData, crossFormObject }, null);
                    }
                    validateMethod = crossFormValidatorType.GetMethod(CSharpValidation.GetCrossValidateMethodName(mainSbrDoc.InstanceMapping.FormType), new Type[] { });
                    parameters = new object[] { };
                }
                else
                {
                    validatorInstance = Activator.CreateInstance(crossFormValidatorType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.OptionalParamBinding | BindingFlags.CreateInstance, null, new object[] { System.Type.Missing }, null);
                    validateMethod = crossFormValidatorType.GetMethod(CSharpValidation.GetCrossValidateMethodName(mainSbrDoc.InstanceMapping.FormType), new Type[] { crossFormObject.GetType() });
                    parameters = new object[] { crossFormObject };
                }

                // A validate method that cannot be found skips the check without logging.
                if(validateMethod != null)
                {
                    try
                    {
                        List<ProcessMessageDocument> errors = (List<ProcessMessageDocument>)validateMethod.Invoke(validatorInstance, parameters);
                        CSharpValidation.GetErrorsFromProcessMessageDocumentList(sbrValidationErrors, "crossForm", mainSbrDoc.InstanceMapping, errors, mainSbrDoc.payload);
                    }
                    catch (Exception e)
                    {
                        if(sbrValidationErrors != null)
                        {
                            sbrValidationErrors.Add(InstanceHelper.GetValidationErrorFromException(mainSbrDoc.InstanceMapping.FormType, mainSbrDoc.InstanceMapping, e, string.Empty, "EXTRA-ERR-CODE5", true, false, mainSbrDoc.payload));
                        }
                    }
                }
            }
            else
            {
                Logger.Log.Error("Error in CrossFormValidate: Unable to find cross form validate type for main form " + mainFormType);
            }
        }

        /// <summary>
        /// The return forms and CHTWTHHLD expose ValidateCrossFormRules, and every other form uses
        /// ValidateReport.
        /// </summary>
        private static string GetCrossValidateMethodName(string mainFormType)
        {
            if (",ctr,ptr,trt,smsfar,fitr,chtwthhld,".Contains("," + mainFormType.ToLower() + ","))
            {
                return "ValidateCrossFormRules";
            }

            return "ValidateReport";
        }

        /// <summary>
        /// The grouped forms use a plain CrossFormValidator class in their year-specific namespace.
        /// Other forms add the upper-cased form type and year, so IITR for 2020 gives
        /// IITR2020CrossformValidator.
        /// </summary>
        private static string GetCrossFormValidatorClassName(string mainFormType, int year, string namespaceName)
        {
            if (",ctr,ptr,trt,smsfar,fitr,chtwthhld,".Contains("," + mainFormType.ToLower() + ","))
            {
                return namespaceName + "CrossFormValidator";
            }
            return namespaceName + mainFormType.ToUpper() + year + "CrossformValidator";
        }

        private static Type GetCrossFormLocatorType(string mainFormType, string mainSubFormType, int financialYear)
        {
            return Type.GetType(CSharpValidation.GetCrossFormValidatorNamespaceName(mainFormType, mainSubFormType, financialYear) + "CrossFormLocator, " + CSharpValidation.GetValidatorAssemblyName(mainFormType, financialYear));
        }
    }
}
