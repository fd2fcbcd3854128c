/*
 * Represents a concatenation whose operands may be of any type but whose result is a string, built
 * by appending ObjToStr of each operand in order. It has positive terms only, so GetNegative
 * reports an empty sequence to IOptPlusExpr callers. Openup drops empty literals and flattens
 * nested string-typed sums. Optimize folds literals, hands over to OptSSPlusExpr when every
 * operand is string-typed or literal, or merges runs of adjacent literals. Variable handling is
 * forwarded to each child through the helper objects applied by TransformAllSubExprs, and Save and
 * the BinaryReader constructor share a layout of two type bytes, a count and the children.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace ExprParser
{
    public class OptSOPlusExpr : OptSExprBase, IOptPlusExpr
    {
        public List<OptExprBase> Positive;

        public void InitPositive() => Positive = new List<OptExprBase>();

        internal void Calc()
        {
            var sb = new StringBuilder();
            // Children must already hold results, and an empty list yields the empty string.
            for (int i = 0, i_to = Positive.Count - 1; i <= i_to; i++) sb.Append(ObjToStr(Positive[i].GetRes()));
            res = sb.ToString();
        }

        internal IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            // The as cast stores null for any result of f that is not an OptExprBase.
            for (int i = 0, i_to = Positive.Count - 1; i <= i_to; i++) Positive[i] = f(Positive[i]) as OptExprBase;
            return this;
        }

        public IEnumerable<OptExprBase> GetPositive() => Positive;

        public IEnumerable<OptExprBase> GetNegative() => new OptExprBase[0];

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
        {
            var resolver = new VarNameCollector(nn, ns, no);
            return Positive.SelectMany(resolver.CollectVarNames);
        }

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            var fixer = new VarFixer(sn, ss, so, nn, ns, no);
            return this.TransformAllSubExprs(fixer.FixVarExpr);
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            var unfixer = new VarUnfixer(nn, ns, no);
            return this.TransformAllSubExprs(unfixer.UnFixVarExpr);
        }

        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            var fixer = new VarFinalFixer(sn, ss, so, nn, ns, no);
            return this.TransformAllSubExprs(fixer.FinalFixVarExpr);
        }

        public override IOptExpr Openup()
        {
            // Children are opened first, so the empty-literal and flattening checks see their
            // opened forms.
            this.TransformAllSubExprs(OpenupSub);
            // Empty-string literals add nothing to a concatenation, so removing them leaves the
            // result unchanged.
            Positive.RemoveAll(IsEmptyLiteral);
            // A lone remaining term replaces the node after optimization. If every term was
            // removed, the method falls through and returns this with an empty list.
            if (Positive.Count == 1) return AsStrExpr(Positive[0]).Optimize();
            OptSOPlusExpr merged;
            // Flattening goes one level deep: the positives of a nested string-typed sum are
            // copied in as they stand, and other terms keep their order, so a+(b+c)+d becomes
            // a+b+c+d.
            if (Positive.Any(IsPlusSubExpr))
            {
                merged = new OptSOPlusExpr();
                foreach (var expr in Positive)
                {
                    var plus = expr as IOptPlusExpr;
                    if ((expr is OptSExprBase) && plus != null) merged.Positive.AddRange(plus.GetPositive());
                    else merged.Positive.Add(expr);
                }
                return merged;
            }
            return this;
        }

        public override IOptExpr Optimize()
        {
            // Same optimize, open up, optimize sequence as OptimizeSub.
            this.TransformAllSubExprs(a => a.Optimize().Openup().Optimize());
            IOptExpr result;
            var literalCount = Positive.Count(IsLiteralExpr);
            // This is also true for an empty list, which yields an empty string literal. For
            // example, literals "a" and "b" give the literal "ab".
            if (literalCount == Positive.Count)
            {
                var sb = new StringBuilder();
                foreach (var expr in Positive) sb.Append(ObjToStr(expr.GetRes()));
                result = new OptSLiteralExpr(sb.ToString());
            }
            else if (Positive.All(IsStringOrLiteral))
            {
                var strPlus = new OptSSPlusExpr();
                // Every term is string-typed or a literal, so the literals are converted to string
                // literals and the sum is handed to OptSSPlusExpr.
                strPlus.Positive = Positive.ConvertAll(ToStringSubExpr);
                result = strPlus.Optimize();
            }
            else if (literalCount < 2) result = this;
            else
            {
                // Reached with at least two literals and at least one other term, which is why the
                // fewer-than-two case returns this. Each run of adjacent literals is joined into
                // one string literal, a run whose text is empty is dropped, and other terms keep
                // their order. For example, "a","b",x,"c" becomes "ab",x,"c".
                var merged = new OptSOPlusExpr();
                StringBuilder sb = new StringBuilder();
                bool pending = false;
                foreach (var expr in Positive)
                {
                    if (expr is IOptLiteralExpr)
                    {
                        pending = true;
                        sb.Append(ObjToStr(expr.GetRes()));
                    }
                    else
                    {
                        if (pending)
                        {
                            pending = false;
                            if (sb.Length != 0) merged.Positive.Add(new OptSLiteralExpr(sb.ToString()));
                            sb.Clear();
                        }
                        merged.Positive.Add(expr);
                    }
                }
                // Flushes a literal run that ends the list.
                if (pending)
                {
                    if (sb.Length != 0) merged.Positive.Add(new OptSLiteralExpr(sb.ToString()));
                    sb.Clear();
                }
                result = merged;
            }
            return result;
        }

        public override IEnumerable<Action> GetCalc()
        {
            var steps = new SumCalcSteps();
            steps.expr = this;
            return steps;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)OptExprTypes.OPlusExpr);
            // The BinaryReader constructor starts at the count, so whoever loads the node must
            // consume these two bytes first.
            bw.Write((byte)SubOptExprTypes.OSPlusExpr);
            bw.Write(Positive.Count);
            foreach (var expr in Positive) expr.Save(bw);
        }

        public OptSOPlusExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
        {
            InitPositive();
            for (int i = 1, i_to = br.ReadInt32(); i <= i_to; i++) Positive.Add(OptExprBase.Load(br, nvn, svn, ovn));
        }

        public override string ToString()
        {
            return $"({string.Join("+", Positive)})";
        }

        protected internal OptSOPlusExpr() => InitPositive();

        protected internal IOptExpr OpenupSub(IOptExpr a)
        {
            return a.Openup();
        }

        protected internal bool IsEmptyLiteral(OptExprBase a)
        {
            // Compares the converted text, so any literal whose ObjToStr result is empty counts.
            return a is IOptLiteralExpr && ObjToStr(a.GetRes()) == "";
        }

        protected internal bool IsPlusSubExpr(OptExprBase a)
        {
            // Only sums that are themselves string-typed are flattened, and Openup checks the same
            // two conditions.
            return (a is IOptPlusExpr) && (a is OptSExprBase);
        }

        protected internal IOptExpr OptimizeSub(IOptExpr a)
        {
            return a.Optimize().Openup().Optimize();
        }

        protected internal bool IsLiteralExpr(OptExprBase a)
        {
            return a is IOptLiteralExpr;
        }

        protected internal bool IsStringOrLiteral(OptExprBase a)
        {
            return (a is OptSExprBase) || (a is IOptLiteralExpr);
        }

        protected internal OptSExprBase ToStringSubExpr(OptExprBase a)
        {
            // Called only once IsStringOrLiteral holds, so a non-string term here is a literal and
            // becomes a string literal.
            return !(a is OptSExprBase) ? new OptSLiteralExpr(ObjToStr(a.GetRes())) : a as OptSExprBase;
        }
    }
}
