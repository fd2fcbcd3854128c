/*
 * Represents a power chain whose operands may be any expression kind. It is evaluated left to
 * right like the numeric chain, but reads boxed values through GetRes. A null operand value counts
 * as 0, and a string value raises CannotPowStringException; string-typed operands are rejected as
 * early as Optimize. Optimize hands the chain to OptNPowExpr once every operand is numeric, and
 * otherwise folds literals the same way, converting their values with ObjToNumUnsafe. GetCalc
 * orders the operand steps before this node's Calc, and Save tags the node with 4 then 2.
 */
using Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExprParser
{
    public class OptOPowExpr: OptNExprBase, IOptPowExpr
    {
        
        public List<OptExprBase> Positive;
        
        public void InitPositive() => Positive = new List<OptExprBase>();
        internal void Calc()
        {
            // Base value: null becomes 0.0. Any other non-string value must be a boxed double, or
            // the cast below fails.
            var o = Positive[0].GetRes();
            if (o == null)
                o = 0.0;
            else
                if (o is string)
                    throw new CannotPowStringException(this);
            res = (System.Double)o;
            var i = Positive.Count-1;
            for (var k = 1; k <= i; k++)
            {
                o = Positive[k].GetRes();
                if (o is string)
                    throw new CannotPowStringException(this);
                // A null exponent counts as 0, so e.g. 5^null gives 5^0 = 1.
                if (o == null)
                    res = res.RealRealPow(0.0);
                else
                    res = res.RealRealPow((System.Double)o);
            }
        }
        
        /// <summary>
        /// Same in-place replacement as the numeric chain; a result that is not an OptExprBase
        /// becomes null.
        /// </summary>
        internal IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var i = Positive.Count-1;
            for (var k = 0; k <= i; k++)
                Positive[k] = f(Positive[k]) as OptExprBase;
            return this;
        }
        
        public IEnumerable<OptExprBase> GetPositive() => Positive;
        
        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => Positive.SelectMany(e => e.GetVarNames(nn, ns, no));
        
        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => TransformAllSubExprs(e => e.FixVarExprs(sn, ss, so, nn, ns, no));
        
        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => TransformAllSubExprs(e => e.UnFixVarExprs(nn, ns, no));
        
        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => TransformAllSubExprs(e => e.FinalFixVarExprs(sn, ss, so, nn, ns, no));
        
        public override IOptExpr Openup()
        {
            TransformAllSubExprs(e => e.Openup());
            // A power in the base slot is spliced in. Its operands already are OptExprBase, so
            // unlike the numeric chain no conversion is needed.
            var pow = Positive[0] as IOptPowExpr;
            if (pow != null)
            {
                var ps = pow.GetPositive();
                var nn = new OptOPowExpr();
                nn.Positive.AddRange(ps);
                nn.Positive.AddRange(Positive.Skip(1));
                return nn; // Чтобы схлопнулись степени
            }
            return this;
        }
        
        public override IOptExpr Optimize()
        {
            // After the children are simplified, any string-typed operand rejects the whole chain
            // before any folding. Then exponents whose literal value is 1 are removed, with values
            // read through ObjToNumUnsafe; the base is kept.
            TransformAllSubExprs(e => e.Optimize().Openup().Optimize());
            // Ошибка, если имеется строка
            if (Positive.Any(e => e is OptSExprBase))
                throw new CannotPowStringException(this);
            // Удаление 1
            Positive.RemoveAll(e => (e != Positive[0] && e is IOptLiteralExpr && (OptExprBase.ObjToNumUnsafe(e.GetRes()) == 1)));
            // A lone base is returned wrapped as a numeric expression.
            if (Positive.Count == 1)
                return OptExprBase.AsDefinitelyNumExpr(Positive[0], null);
            else
            {
                // When every operand is numeric, the operands move into an OptNPowExpr, whose
                // Optimize does the rest. The object initializer replaces the list made by its
                // constructor.
                if (Positive.All(e => e is OptNExprBase))
                    return new OptNPowExpr{ Positive = Positive.ConvertAll(e => e as OptNExprBase)}.Optimize();
                // Заменить (2^3)^4 на 2^(3*4)
                if (Positive.Count(e => e is IOptLiteralExpr) < 2)
                    return this;
                // Literal base: unlike the numeric chain, a new literal n1 is built from the base
                // value, so the original base literal is left unchanged. Literal exponents are
                // then folded into n1.
                if (Positive[0] is IOptLiteralExpr)
                {
                    var a0 = Positive[0] as IOptLiteralExpr;
                    var nn = new OptOPowExpr();
                    var n1 = new OptNLiteralExpr(OptExprBase.ObjToNumUnsafe(a0.GetRes()));
                    nn.Positive.Add(n1);
                    foreach (var a in Positive.Skip(1))
                    {
                        var lit = a as IOptLiteralExpr;
                        if (lit != null)
                            n1.res = n1.res.RealRealPow(OptExprBase.ObjToNumUnsafe(lit.GetRes()));
                        else
                            nn.Positive.Add(a);
                    }
                    return nn;
                }
                else
                {
                    // Non-literal base: finite literal exponents multiply into one trailing
                    // literal, e.g. x^2^y^3 becomes x^y^6. If the product is 1 and no other
                    // exponent is left, the base alone is returned.
                    var nn = new OptOPowExpr();
                    var a1 = 1.0;
                    nn.Positive.Add(Positive[0]);
                    foreach (var a in Positive.Skip(1))
                    {
                        var lit = a as IOptLiteralExpr;
                        if (lit != null && !double.IsInfinity(OptExprBase.ObjToNumUnsafe(lit.GetRes())))
                            a1 *= OptExprBase.ObjToNumUnsafe(lit.GetRes());
                        else
                            nn.Positive.Add(a);
                    }
                    if (a1 != 1)
                        nn.Positive.Add(new OptNLiteralExpr(a1));
                    return nn.Positive.Count == 1 ? nn.Positive[0] as IOptExpr : nn;
                }
            }
        }
        
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var step in Positive.SelectMany(a => a.GetCalc())) yield return step;
            yield return () => Calc();
        }
        
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)4);
            bw.Write((byte)2);
            bw.Write(Positive.Count);
            foreach (var a in Positive)
                a.Save(bw);
        }
        
        /// <summary>
        /// Reads the count and then the operands. Unlike the numeric variant, any loaded expression
        /// kind is accepted.
        /// </summary>
        public OptOPowExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
        {
            InitPositive();
            var i = br.ReadInt32();
            for (var k = 1; k <= i; k++)
                Positive.Add(OptExprBase.Load(br, nvn, svn, ovn));
        }
        
        protected internal OptOPowExpr() => InitPositive();
        
        /// <summary>
        /// Same parenthesized form as the numeric chain, e.g. (x^2^y).
        /// </summary>
        public override string ToString()
        {
            return $"({Positive.First()}{Positive.Skip(1).Select(e => "^" + e).JoinIntoString("")})";
        }
    }
}
