/*
 * Four small holder classes that capture the variable name arrays, and for two of them the
 * matching value arrays, so that a per-variable operation can be passed around as a one-argument
 * delegate. Each forwards its stored arrays unchanged to the matching method on the expression it
 * is given: GetVarNames, FixVarExprs, UnFixVarExprs or FinalFixVarExprs. The name collector
 * accepts only numeric nodes (OptNExprBase), while the three fixers accept any IOptExpr. Array
 * fields hold the caller's arrays by reference, so later changes to those arrays are seen here.
 */
namespace ExprParser
{
    public class NegVarNameCollector
    {
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitNegVarNames()
        {
        }

        /// <summary>
        /// The arrays are stored as given, with no checks, and a null array reaches GetVarNames as
        /// null.
        /// </summary>
        public NegVarNameCollector(string[] _nn, string[] _ns, string[] _no)
        {InitNegVarNames();
            NumNames = _nn;
            StrNames = _ns;
            ObjNames = _no;
        }

        public System.Collections.Generic.IEnumerable<string> CollectVarNames(OptNExprBase a)
        {
            return a.GetVarNames(NumNames, StrNames, ObjNames);
        }

        /// <summary>
        /// Same as CollectVarNames: both pass the same three arrays through.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> CollectVarNamesAlt(OptNExprBase a)
        {
            return a.GetVarNames(NumNames, StrNames, ObjNames);
        }

        /// <summary>
        /// All three name arrays stay null until the fields are assigned directly.
        /// </summary>
        protected internal NegVarNameCollector() => InitNegVarNames();
    }

    public class NegVarFixer
    {
        public double[] NumValues;
        public string[] StrValues;
        public object[] ObjValues;
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitNegFixData()
        {
        }

        /// <summary>
        /// Values come before names, the same order FixVarExprs takes, so the arguments pass
        /// straight through.
        /// </summary>
        public NegVarFixer(double[] _sn, string[] _ss, object[] _so, string[] _nn, string[] _ns, string[] _no)
        {InitNegFixData();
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

        protected internal NegVarFixer() => InitNegFixData();
    }

    public class NegVarUnfixer
    {
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitNegUnFixData()
        {
        }

        public NegVarUnfixer(string[] _nn, string[] _ns, string[] _no)
        {InitNegUnFixData();
            NumNames = _nn;
            StrNames = _ns;
            ObjNames = _no;
        }

        public IOptExpr UnFixVarExpr(IOptExpr a)
        {
            // UnFixVarExprs takes only names, so this class holds no value arrays.
            return a.UnFixVarExprs(NumNames, StrNames, ObjNames);
        }

        protected internal NegVarUnfixer() => InitNegUnFixData();
    }

    public class NegVarFinalFixer
    {
        public double[] NumValues;
        public string[] StrValues;
        public object[] ObjValues;
        public string[] NumNames;
        public string[] StrNames;
        public string[] ObjNames;

        public void InitNegFinalFixData()
        {
        }

        public NegVarFinalFixer(double[] _sn, string[] _ss, object[] _so, string[] _nn, string[] _ns, string[] _no)
        {InitNegFinalFixData();
            NumValues = _sn;
            StrValues = _ss;
            ObjValues = _so;
            NumNames = _nn;
            StrNames = _ns;
            ObjNames = _no;
        }

        public IOptExpr FinalFixVarExpr(IOptExpr a)
        {
            // Passes the same six arrays as the plain fixer, but calls FinalFixVarExprs.
            return a.FinalFixVarExprs(NumValues, StrValues, ObjValues, NumNames, StrNames, ObjNames);
        }

        protected internal NegVarFinalFixer() => InitNegFinalFixData();
    }
}
