/*
 * Provides a project database wrapper whose only addition is a constructor passing the host
 * services pointer to the base.
 */
using DotCAD.Math;
using RebroLinkForRevit.Documents;
using RebroLinkForRevit.Elements;

namespace RebroLinkBimRv
{
    /// <summary>
    /// データベースクラス用ラッパークラス
    /// </summary>
    public class BimRvProjectDatabase : BimRvDatabase
    {
        public unsafe BimRvProjectDatabase(HostServices* svcs) : base(svcs) { }
    }
}
