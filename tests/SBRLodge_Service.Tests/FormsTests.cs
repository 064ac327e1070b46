using System.Windows.Forms;
using SBRLodge_Service;
using Xunit;

namespace SBRLodge_Service.Tests
{
    public class FormsTests
    {
        [Fact]
        public void EachFormHasItsIcon()
        {
            foreach (Form form in new Form[] { new SBRLodgmentForm(), new MessageForm("", TestHost.Folder), new SBRClient.ResponseView() })
            {
                using (form)
                {
                    Assert.NotNull(form.Icon);
                    Assert.Equal(16, form.Icon.Width);
                }
            }
        }
    }
}
