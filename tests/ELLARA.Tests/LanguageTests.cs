using System.Globalization;
using System.Threading;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void Chinese_turns_the_window_texts_Chinese()
        {
            using (MainForm fm = Kit.Window())
            {
                try
                {
                    fm.menu_chinese.PerformClick();

                    Assert.Equal("zh-CN", MultiLanguage.getCurrentLanguage());
                    Assert.Equal(new[] { "搜索设备", "监控", "项目", "通信状态：", "语言", "序号" },
                        new[] { fm.btn_search.Text, fm.tab_monitor.Text, fm.col_item.HeaderText, fm.StripStatus2.Text,
                            fm.menu_language.Text, fm.col_no.Text });
                }
                finally
                {
                    Properties.Settings.Default.DefaultLanguage = "en-001";
                    Properties.Settings.Default.Save();
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                }
            }
        }
    }
}
