/*
 * Checks that building the main window creates four tab pages and thirteen scan list columns.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;
using static MiviVo.Tests.Kit;

namespace MiviVo.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowBuildsFourTabsAndThirteenScanColumns() => OnUi(() =>
        {
            var f = new MainForm(false);
            // Counts the private pages list inside NavTabs.
            Assert.Equal(4, F<List<Panel>>(F<NavTabs>(f, "tabs"), "pages").Count);
            Assert.Equal(13, F<ListView>(f, "lvScan").Columns.Count);
        });
    }
}
