/*
 * Switches the shared current language and checks the texts and the default font that follow from
 * it.
 */
using System.Windows.Forms;
using Xunit;

namespace RebroLinkBimRv.Tests
{
	public class LanguageTextTests
	{
		[Theory]
		[InlineData(LanguageType.EN, "Exporting elements ...", "{0} points / {1} points")]
		[InlineData(LanguageType.JP, "要素を出力しています...", "{0} 点 / {1} 点")]
		[InlineData(LanguageType.CN, "输出元素...", "{0} 分 / {1} 分")]
		public void TextsFollowTheCurrentLanguage(LanguageType language, string message, string countText)
		{
			// CurrentLanguageType is static, so each test here sets and reads it while holding the
			// lock on the LanguageText type, keeping the two tests from changing it under each
			// other.
			lock (typeof(LanguageText))
			{
				LanguageText.CurrentLanguageType = language;
				Assert.Equal(message, LanguageText.BimRvExportFile.TaskMessage02);
				Assert.Equal(countText, LanguageText.BimRvExportFile.TaskExtension02);
			}
		}

		[Fact]
		public void SetupDefaultFontGivesTheLanguagesFontAndKeepsTheScaleMode()
		{
			lock (typeof(LanguageText))
			{
				LanguageText.CurrentLanguageType = LanguageType.JP;
				using (Form form = new Form())
				{
					form.AutoScaleMode = AutoScaleMode.Font;

					// For Japanese the font is 9 points, and the scale mode set before the call
					// stays Font.
					LanguageText.SetupDefaultFont(form);

					Assert.Equal(9f, form.Font.Size);
					Assert.Equal(AutoScaleMode.Font, form.AutoScaleMode);
				}
			}
		}
	}
}
