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
        public OptOPlusExpr vr;

        public IEnumerator<Action> GetEnumerator()
            => vr.Positive.Concat(vr.Negative).SelectMany(a => a.GetCalc()).Append(vr.Calc).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The steps of an OptSOPlusExpr: those of its parts, then its own Calc.
    /// </summary>
    public class SumCalcSteps : IEnumerable<Action>
    {
        public OptSOPlusExpr wd;

        public IEnumerator<Action> GetEnumerator() => wd.Positive.SelectMany(a => a.GetCalc()).Append(wd.Calc).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
