/*
 * Represents a chain of numeric powers such as a^b^c, whose operands all yield numbers. The chain
 * is evaluated left to right as ((a^b)^c). Openup flattens a nested power in the base position
 * into one chain. Optimize drops unit exponents and folds literal exponents, either into a literal
 * base or into one product exponent. GetCalc yields every operand's steps before this node's own
 * Calc, because Calc reads each operand's res.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Extensions;
using System.Linq;

namespace ExprParser
{
    
    public class OptNPowExpr: OptNExprBase, IOptPowExpr
    {
        
        /// <summary>
        /// Operands in order: index 0 is the base, and each later item is an exponent applied to
        /// the running result. Calc, Openup and Optimize all index item 0, so the list must not be
        /// empty.
        /// </summary>
        public List<OptNExprBase> Positive;
        
        public void InitPositive() => Positive = new List<OptNExprBase>();
        /// <summary>
        /// Needs every operand's res already computed. For operands 2, 3, 2 it gives (2^3)^2 = 64,
        /// not 2^9.
        /// </summary>
        internal void Calc()
        {
            res = Positive[0].res;
            var i = Positive.Count-1;
            for (var k = 1; k <= i; k++)
                res = res.RealRealPow(Positive[k].res);
        }
        
        /// <summary>
        /// Replaces each operand in place with f's result, and a result that is not an OptNExprBase
        /// becomes null through the as cast. Returns this so the override methods can return it
        /// directly.
        /// </summary>
        internal IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var i = Positive.Count-1;
            for (var k = 0; k <= i; k++)
                Positive[k] = f(Positive[k]) as OptNExprBase;
            return this;
        }
        
        public IEnumerable<OptExprBase> GetPositive() => Positive.Select(e => e as OptExprBase);
        
        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => Positive.SelectMany(e => e.GetVarNames(nn, ns, no));
        
        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => TransformAllSubExprs(e => e.FixVarExprs(sn, ss, so, nn, ns, no));
        
        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => TransformAllSubExprs(e => e.UnFixVarExprs(nn, ns, no));
        
        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => TransformAllSubExprs(e => e.FinalFixVarExprs(sn, ss, so, nn, ns, no));
        
        public override IOptExpr Openup()
        {
            TransformAllSubExprs(e => e.Openup());
            // Because the chain is evaluated left to right, a power in the base slot can be
            // spliced in: (a^b)^c becomes a^b^c with the same value.
            var pow = Positive[0] as IOptPowExpr;
            if (pow != null)
            {
                var ps = pow.GetPositive();
                var nn = new OptNPowExpr();
                // Operands of a nested power that are not numeric expressions are wrapped as
                // numeric ones so they fit this list.
                foreach (var a in ps)
                    if (a is OptNExprBase)
                        nn.Positive.Add(a as OptNExprBase);
                    else
                        nn.Positive.Add(OptExprBase.AsDefinitelyNumExpr(a, null));
                nn.Positive.AddRange(Positive.Skip(1));
                return nn; // Чтобы схлопнулись степени
            }
            return this;
        }
        
        public override IOptExpr Optimize()
        {
            // Children are simplified first, then exponents that are literal 1 are removed. The
            // base is excluded by a reference comparison, so a base of 1 stays.
            TransformAllSubExprs(e => e.Optimize().Openup().Optimize());
            // Удаление 1
            Positive.RemoveAll(e => (e != Positive[0] && e is IOptLiteralExpr && (e.res == 1)));
            if (Positive.Count == 1)
                return Positive[0];
            else
            {
                // All operands are literal, so the whole chain folds to one literal, e.g. 2^3^2
                // gives 64.
                if (Positive.Count(e => e is IOptLiteralExpr) == Positive.Count)
                {
                    var nn = new OptNLiteralExpr(Positive[0].res);
                    foreach (var a in  Positive.Skip(1))
                        nn.res = nn.res.RealRealPow(a.res);
                    return nn;
                }
                // а^в^с^...^ц -> a^(в*с*...*ц)
                if (Positive.Count(e => e is IOptLiteralExpr) < 2)
                    return this;
                // A literal base absorbs every literal exponent wherever it sits: 2^3^x^2 becomes
                // 64^x, which equals ((2^3)^x)^2. The existing base literal object itself is
                // updated.
                if (Positive[0] is IOptLiteralExpr)
                {
                    var m = Positive[0] as OptNLiteralExpr;
                    var nn = new OptNPowExpr();
                    nn.Positive.Add(m);
                    foreach (var a in Positive.Skip(1))
                        if (a is IOptLiteralExpr)
                            m.res = m.res.RealRealPow(a.res);
                        else
                            nn.Positive.Add(a);
                    return nn;
                }
                else
                {
                    // A non-literal base keeps its non-literal exponents in order, and finite
                    // literal exponents are multiplied into one trailing exponent: x^2^y^3 becomes
                    // x^y^6. Infinite literals stay as separate exponents.
                    var nn = new OptNPowExpr();
                    var a1 = 1.0;
                    nn.Positive.Add(Positive[0]);
                    foreach (var a in Positive.Skip(1))
                        if (a is IOptLiteralExpr && !double.IsInfinity(a.res))
                            a1 *= a.res;
                        else
                            nn.Positive.Add(a);
                    if (a1 != 1)
                        nn.Positive.Add(new OptNLiteralExpr(a1));
                    // If every exponent folded to 1, e.g. x^2^0.5, only the base remains and is
                    // returned by itself.
                    return nn.Positive.Count == 1 ? nn.Positive[0] as IOptExpr : nn;
                }
            }
        }
        
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var step in Positive.SelectMany(a => a.GetCalc())) yield return step;
            yield return () => Calc();
        }
        
        /// <summary>
        /// The two leading bytes tag this node as the numeric power variant, and the object variant
        /// writes 2 in place of 1. The operand count follows, then each operand written by its own
        /// Save.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)4);
            bw.Write((byte)1);
            bw.Write(Positive.Count);
            foreach (var a in Positive)
                a.Save(bw);
        }
        
        /// <summary>
        /// Reads the operand count and then that many operands. Each loaded operand must be an
        /// OptNExprBase, or the cast throws.
        /// </summary>
        public OptNPowExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
        {
            InitPositive();
            var i = br.ReadInt32();
            for (var k = 1; k <= i; k++)
                Positive.Add((OptNExprBase)OptExprBase.Load(br, nvn, svn, ovn));
        }
        
        protected internal OptNPowExpr() => InitPositive();
        
        /// <summary>
        /// Prints the chain in parentheses, e.g. (x^2^y).
        /// </summary>
        public override string ToString()
        {
            return $"({Positive.First()}{Positive.Skip(1).Select(e => "^" + e).JoinIntoString("")})";
        }
    }
}
