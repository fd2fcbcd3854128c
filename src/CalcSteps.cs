using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ExprParser
{
    /// <summary>
    /// The steps of an OptOPlusExpr: those of its parts, then its own Calc.
    /// </summary>
    public class DiffCalcSteps : IEnumerable<Action>
    {
        public OptOPlusExpr expr;

        public IEnumerator<Action> GetEnumerator()
            => expr.Positive.Concat(expr.Negative).SelectMany(a => a.GetCalc()).Append(expr.Calc).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The steps of an OptSOPlusExpr: those of its parts, then its own Calc.
    /// </summary>
    public class SumCalcSteps : IEnumerable<Action>
    {
        public OptSOPlusExpr expr;

        public IEnumerator<Action> GetEnumerator() => expr.Positive.SelectMany(a => a.GetCalc()).Append(expr.Calc).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
