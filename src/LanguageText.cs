/*
 * Supplies interface texts and a default form font for the language in CurrentLanguageType. Each
 * text property reads the language on every call: CN gives Chinese, JP gives Japanese, and any
 * other value gives English. SetupDefaultFont picks the font and scaling dimensions from the
 * language once, keeps them in static fields, and applies them to each form passed in.
 */
using System.Drawing;

namespace RebroLinkBimRv
{
	public class LanguageText
	{
		public class BimRvExportFile
		{
			public static string TaskMessage01
			{
				get
				{
					LanguageType currentLanguageType = LanguageText.CurrentLanguageType;
					if (currentLanguageType != LanguageType.CN)
					{
						if (currentLanguageType != LanguageType.JP)
						{
							return "Preparing the export ...";
						}
						return "出力の準備処理を行っています...";
					}
					return "准备输出...";
				}
			}

			public static string TaskMessage02
			{
				get
				{
					LanguageType currentLanguageType = LanguageText.CurrentLanguageType;
					if (currentLanguageType != LanguageType.CN)
					{
						if (currentLanguageType != LanguageType.JP)
						{
							return "Exporting elements ...";
						}
						return "要素を出力しています...";
					}
					return "输出元素...";
				}
			}

			public static string TaskMessage03
			{
				get
				{
					LanguageType currentLanguageType = LanguageText.CurrentLanguageType;
					if (currentLanguageType != LanguageType.CN)
					{
						if (currentLanguageType != LanguageType.JP)
						{
							return "Writing a project file ...";
						}
						return "プロジェクトファイルを書き込みしています...";
					}
					return "我正在写一个项目文件...";
				}
			}

			public static string TaskMessage04
			{
				get
				{
					LanguageType currentLanguageType = LanguageText.CurrentLanguageType;
					if (currentLanguageType != LanguageType.CN)
					{
						if (currentLanguageType != LanguageType.JP)
						{
							return "Process of terminating ...";
						}
						return "終了処理を行っています...";
					}
					return "我们正在终止...";
				}
			}

			public static string TaskExtension01
			{
				get
				{
					LanguageType currentLanguageType = LanguageText.CurrentLanguageType;
					if (currentLanguageType != LanguageType.CN)
					{
						if (currentLanguageType != LanguageType.JP)
						{
							// The progress pattern is the same for every language and takes two
							// values for its numbered placeholders.
							return "{0} % / {1} %";
						}
						return "{0} % / {1} %";
					}
					return "{0} % / {1} %";
				}
			}

			public static string TaskExtension02
			{
				get
				{
					LanguageType currentLanguageType = LanguageText.CurrentLanguageType;
					if (currentLanguageType != LanguageType.CN)
					{
						if (currentLanguageType != LanguageType.JP)
						{
							return "{0} points / {1} points";
						}
						return "{0} 点 / {1} 点";
					}
					return "{0} 分 / {1} 分";
				}
			}

			public static string TaskExtension03
			{
				get
				{
					LanguageType currentLanguageType = LanguageText.CurrentLanguageType;
					if (currentLanguageType != LanguageType.CN)
					{
						if (currentLanguageType != LanguageType.JP)
						{
							return "";
						}
						return "";
					}
					return "";
				}
			}
		}

		private static LanguageType languageType;

		private static Font defaultFont = null;

		private static SizeF autoScaleDimensions = default(SizeF);

		public static void SetupDefaultFont(System.Windows.Forms.ContainerControl containerControl)
		{
			// The font is chosen on the first call and kept, so a later language change does not
			// alter it. A language other than EN, JP or CN leaves the font null and the dimensions
			// zero, and the choice is tried again on the next call.
			if (defaultFont == null)
			{
				LanguageType currentLanguageType = CurrentLanguageType;
				if (currentLanguageType == LanguageType.EN)
				{
					autoScaleDimensions = new SizeF(6f, 13f);
					defaultFont = new Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, 0);
				}
				else if (currentLanguageType == LanguageType.JP)
				{
					autoScaleDimensions = new SizeF(6f, 12f);
					defaultFont = new Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, 128);
				}
				else if (currentLanguageType == LanguageType.CN)
				{
					autoScaleDimensions = new SizeF(6f, 12f);
					defaultFont = new Font("宋体", 9f, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, 134);
				}
			}
			System.Windows.Forms.AutoScaleMode autoScaleMode = containerControl.AutoScaleMode;
			// Scaling is switched off while the dimensions and font are set, so changing them does
			// not trigger scaling here; the caller's mode is then restored.
			containerControl.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			containerControl.AutoScaleDimensions = autoScaleDimensions;
			containerControl.Font = defaultFont;
			containerControl.AutoScaleMode = autoScaleMode;
		}

		/// <summary>
		/// A plain static value: the text properties see a change at once, but the cached font does
		/// not.
		/// </summary>
		public static LanguageType CurrentLanguageType
		{
			get
			{
				return languageType;
			}
			set
			{
				languageType = value;
			}
		}
	}
}
