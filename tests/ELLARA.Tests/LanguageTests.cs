/*
 * Switches the window's language through its menu items and checks that a sample of texts follows
 * each way: a button, a tab, grid columns, the status bar, a menu and a combo box item.
 */
using System.Windows.Forms;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    public class LanguageTests
    {
        /// <summary>
        /// Takes one text from each kind of control, so a kind that the switch misses shows up as
        /// the one entry left untranslated.
        /// </summary>
        static string[] Texts(MainForm fm)
        {
            return new[] { fm.btn_search.Text, fm.tab_monitor.Text, fm.col_item.HeaderText, fm.StripStatus2.Text,
                fm.menu_language.Text, fm.col_no.Text, fm.box_xlmk.Items[0].ToString() };
        }

        [Fact]
        public void Chinese_then_English_turns_the_window_texts_each_way()
        {
            using (MainForm fm = Kit.Window())
            {
                // Separators on the menu bar and in a submenu, as a designer lays them out.
                fm.menuStrip.Items.Add(new ToolStripSeparator { Name = "menu_separator" });
                // Named separators are added so that the switch also runs over items that aren't
                // menu entries, both on the top level and in a submenu.
                fm.menu_language.DropDownItems.Add(new ToolStripSeparator { Name = "menu_language_separator" });
                fm.menu_chinese.PerformClick();
                Assert.Equal("zh-CN", MultiLanguage.getCurrentLanguage());
                Assert.Equal(new[] { "搜索设备", "监控", "项目", "通信状态：", "语言", "序号", "关闭限流" }, Texts(fm));

                fm.menu_english.PerformClick();
                Assert.Equal("en-001", MultiLanguage.getCurrentLanguage());
                Assert.Equal(new[] { "Search", "Monitor", "Item", "Communication status: ", "Language", "No.", "Limiter off" }, Texts(fm));
            }
        }
    }
}
