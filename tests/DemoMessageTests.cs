/*
 * Checks that the notice form built with no licence shows DEMO as licence holder, the unlicensed
 * notice and an OK button at a fixed client size, and that clicking OK disposes the form.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using xDRARIRAWebDaemonLib.Forms;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Needs a display: the tests run under Xvfb.</summary>
    public class DemoMessageTests
    {
        [Fact]
        public void WithoutLicence_ShowsDemoAndTheNotice_LaidOut_OkCloses()
        {
            using (var form = new frmDemoMessage())
            {
                Control Find(string strName) => form.Controls.Find(strName, false).Single();
                Assert.Equal("DEMO", Find("lblLicencedFor").Text);
                Assert.StartsWith("This Is an unlicensed DEMO installation.", Find("lblNotice").Text);
                Assert.Equal("OK", Find("btnOK").Text);
                Assert.Equal(new Size(424, 189), form.ClientSize);

                // PerformClick only acts on a button that can be selected, which needs a visible
                // form, so the form is shown first; IsDisposed then proves that OK closed it.
                form.Show();
                ((Button)Find("btnOK")).PerformClick();
                Assert.True(form.IsDisposed);
            }
        }
    }
}
