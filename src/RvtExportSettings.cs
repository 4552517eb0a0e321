/*
 * Holds export options and fills them from an XML file whose root has Value children, each
 * carrying a Key attribute and the setting as its text. Load gathers those pairs into a dictionary
 * first, then assigns the fields by fixed key names, reporting any failure as false rather than
 * throwing.
 */
using DotCAD.Math;
using System;
using System.Collections.Generic;
using System.Xml;

namespace RebroLinkBimRv
{
    /// <summary>
    /// エクスポートの設定情報
    /// </summary>
    public class RvtExportSettings
    {
        /// <summary>
        /// 出力ファイル名
        /// </summary>
        public string OutputRevitProjectFileName;
        /// <summary>
        /// 頭につけるBIMRVPropPrefix
        /// </summary>
        public string ParameterPrefix;


        // デバッグ用
        /// <summary>
        /// デバッグ用：押し出し体作成を省略する
        /// </summary>
        public bool DebugCreateFormExtrusion;
        /// <summary>
        /// デバッグ用：混成体作成を省略する
        /// </summary>
        public bool DebugCreateFormBlend;
        /// <summary>
        /// デバッグ用：回転体作成を省略する
        /// </summary>
        public bool DebugCreateFormRevolution;
        /// <summary>
        /// デバッグ用：掃引体作成を省略する
        /// </summary>
        public bool DebugCreateFormSweep;
        /// <summary>
        /// デバッグ用：変断面掃引体作成を省略する
        /// </summary>
        public bool DebugCreateFormSweptBlend;
        /// <summary>
        /// デバッグ用：並行処理を逐次実行に変更する
        /// </summary>
        public bool DebugSerialTask;
        /// <summary>
        /// デバッグ用：ログ出力
        /// </summary>
        public bool DebugOutputLog;
        /// <summary>
        /// Rvt出力処理をトランザクションの代わりにプロセスを分けお行い
        /// SOild,Faceの操作を独立させます
        /// </summary>
        public bool DebugIndependentProcess;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RvtExportSettings()
        {
        }

        /// <summary>
        /// xmlファイルから読み込む
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>成功失敗</returns>
        public bool Load(string fileName)
        {
            // A missing file, malformed XML or any exception from the conversions also ends in
            // false.
            try
            {
                var xmlDoc = new XmlDocument();
                // With no resolver, external resources the file refers to, such as a DTD, are not
                // fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(fileName);

                var settingElem = xmlDoc.DocumentElement;
                if (settingElem == null)
                    return false;

                var dictionary = new Dictionary<string, string>();
                foreach (var node in settingElem.ChildNodes)
                {
                    var element = node as XmlElement;
                    if (element == null)
                        continue;
                    // Only direct children of the root count, for example a Value element with Key
                    // DebugSerialTask and text true; other elements and keyless values are
                    // skipped.
                    if (element.Name != "Value")
                        continue;

                    var key = element.GetAttribute("Key");
                    if (string.IsNullOrEmpty(key))
                        continue;

                    // A repeated key keeps its last value.
                    dictionary[key] = element.InnerText;
                }

                // A missing key throws KeyNotFoundException, caught below, but fields assigned
                // before it keep their new values: without DebugSerialTask, both strings and the
                // five form flags are already updated when Load returns false.
                OutputRevitProjectFileName = dictionary["OutputRevitProjectFileName"];
                ParameterPrefix = dictionary["ParameterPrefix"];
                DebugCreateFormExtrusion =StringConvert.ToBoolean(dictionary["DebugCreateFormExtrusion"]);
                DebugCreateFormBlend = StringConvert.ToBoolean(dictionary["DebugCreateFormBlend"]);
                DebugCreateFormRevolution = StringConvert.ToBoolean(dictionary["DebugCreateFormRevolution"]);
                DebugCreateFormSweep = StringConvert.ToBoolean(dictionary["DebugCreateFormSweep"]);
                DebugCreateFormSweptBlend = StringConvert.ToBoolean(dictionary["DebugCreateFormSweptBlend"]);
                DebugSerialTask = StringConvert.ToBoolean(dictionary["DebugSerialTask"]);
                // DebugIndependentProcess is not read here and keeps whatever value it had.
                DebugOutputLog = StringConvert.ToBoolean(dictionary["DebugOutputLog"]);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
