/*
 * Adapters that carry the variable name arrays, and for the fixers the value arrays too, so a
 * per-child operation can be passed as a one-argument method group to SelectMany or
 * TransformAllSubExprs, as the sum nodes do. Each forwards its stored arrays unchanged to the
 * matching method on the given expression, so every nested node receives the same arrays as its
 * parent. Unlike the Neg variants, the name collector here accepts any OptExprBase. Arrays are
 * held by reference, not copied.
 */
namespace ExprParser
{
    public class VarNameCollector
    {
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitVarNames()
        {
        }

        /// <summary>
        /// The arrays are stored without checks, and a null array reaches GetVarNames as null.
        /// </summary>
        public VarNameCollector(string[] _nn, string[] _ns, string[] _no)
        {InitVarNames();
            NumNames = _nn;
            StrNames = _ns;
            ObjNames = _no;
        }

        public System.Collections.Generic.IEnumerable<string> CollectNegVarNames(OptExprBase a)
        {
            // Does exactly what CollectVarNames does. OptOPlusExpr uses it for Negative terms, so
            // both lists go through the same call.
            return a.GetVarNames(NumNames, StrNames, ObjNames);
        }

        public System.Collections.Generic.IEnumerable<string> CollectVarNames(OptExprBase a)
        {
            return a.GetVarNames(NumNames, StrNames, ObjNames);
        }

        protected internal VarNameCollector() => InitVarNames();
    }

    public class VarFixer
    {
        public double[] NumValues;
        public string[] StrValues;
        public object[] ObjValues;
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitFixData()
        {
        }

        /// <summary>
        /// Arguments keep the order FixVarExprs takes, values before names.
        /// </summary>
        public VarFixer(double[] _sn, string[] _ss, object[] _so, string[] _nn, string[] _ns, string[] _no)
        {InitFixData();
            NumValues = _sn;
            StrValues = _ss;
            ObjValues = _so;
            NumNames = _nn;
            StrNames = _ns;
            ObjNames = _no;
        }

        public IOptExpr FixVarExpr(IOptExpr a)
        {
            return a.FixVarExprs(NumValues, StrValues, ObjValues, NumNames, StrNames, ObjNames);
        }

        /// <summary>
        /// Every array stays null until it is assigned directly.
        /// </summary>
        protected internal VarFixer() => InitFixData();
    }

    public class VarUnfixer
    {
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitUnFixData()
        {
        }

        public VarUnfixer(string[] _nn, string[] _ns, string[] _no)
        {InitUnFixData();
            NumNames = _nn;
            StrNames = _ns;
            ObjNames = _no;
        }

        public IOptExpr UnFixVarExpr(IOptExpr a)
        {
            // UnFixVarExprs takes only names, so no value arrays are held.
            return a.UnFixVarExprs(NumNames, StrNames, ObjNames);
        }

        protected internal VarUnfixer() => InitUnFixData();
    }

    public class VarFinalFixer
    {
        public double[] NumValues;
        public string[] StrValues;
        public object[] ObjValues;
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitFinalFixData()
        {
        }

        public VarFinalFixer(double[] _sn, string[] _ss, object[] _so, string[] _nn, string[] _ns, string[] _no)
        {InitFinalFixData();
            NumValues = _sn;
            StrValues = _ss;
            ObjValues = _so;
            NumNames = _nn;
            StrNames = _ns;
            ObjNames = _no;
        }

        public IOptExpr FinalFixVarExpr(IOptExpr a)
        {
            // Passes the same six arrays as FixVarExpr, but calls FinalFixVarExprs.
            return a.FinalFixVarExprs(NumValues, StrValues, ObjValues, NumNames, StrNames, ObjNames);
        }

        protected internal VarFinalFixer() => InitFinalFixData();
    }
}
