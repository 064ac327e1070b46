/*
 * Holds one row of an edit-definition CSV, with LINQtoCSV matching the header columns to these
 * property names. ELSEdit2 adds one extra tag value.
 */
namespace SBRLodge_Service
{
    public class ELSEdit
    {
        public string ED_Return { get; set; }
        public string ED_Edit { get; set; }
        public int ED_Sequence { get; set; }
        public string ED_Mondatory { get; set; }
        public int ED_MV { get; set; }
        public int ED_DataType { get; set; }
        public string ED_Pad { get; set; }
        public int ED_DataLength { get; set; }
        public string ED_AssocGroup { get; set; }
        public string ED_Description { get; set; }
        public string ED_Item { get; set; }
        public string ED_Label { get; set; }
        public string ED_Index { get; set; }
        public string ED_LoadWorksheet { get; set; }
        public string ED_ColCount { get; set; }
        public string ED_ShowWorksheet { get; set; }
        public string ED_ValidRef { get; set; }
        public string ED_NoteRef { get; set; }
        public int workSheetRecNum { get; set; }

    }

        /// <summary>
        /// Adds ELSTagWithRT. ELSEditList reads plain ELSEdit rows, so this field is not filled by
        /// that loader.
        /// </summary>
        public class ELSEdit2 : ELSEdit
    {
        public string ELSTagWithRT { get; set; }
    }
}
