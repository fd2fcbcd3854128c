/*
 * Represents a sum whose operand types are not known up front. Positive terms are added and
 * Negative terms subtracted, unless some result is a string, in which case the node concatenates
 * instead. Variable handling (name collection, fixing, unfixing, final fixing) is delegated to
 * each child through the helper objects, which TransformAllSubExprs applies in place over both
 * lists. Once its children are optimized, Optimize rewrites the node into a more specific form: a
 * string sum, a numeric sum, a folded numeric literal or a lone child. Save and the BinaryReader
 * constructor share one layout: two type bytes, then a count and the children for each list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace ExprParser
{
    public class OptOPlusExpr : OptOExprBase, IOptPlusExpr
    {
        public List<OptExprBase> Positive;
        public List<OptExprBase> Negative;

        public void InitLists()
        {
            Positive = new List<OptExprBase>();
            Negative = new List<OptExprBase>();
        }

        internal void Calc()
        {
            // Children must already hold results, because GetRes is read directly. If a term in
            // either list yields a string, the node concatenates, and any Negative term then
            // throws. For example, Positive results 5 and 3 with Negative 2 give 6, while Positive
            // "a" and 1 give "a" followed by ObjToStr of 1.
            if (Positive.Concat(Negative).Any(a => a.GetRes() is string))
            {
                if (Negative.Any()) throw new CannotSubStringExprException(this, Negative);
                var sb = new StringBuilder();
                for (int i = 0, i_to = Positive.Count - 1; i <= i_to; i++) sb.Append(ObjToStr(Positive[i].GetRes()));
                res = sb.ToString();
            }
            else
            {
                double sum = 0.0d;
                foreach (var expr in Positive) sum += ObjToNumUnsafe(expr.GetRes());
                foreach (var expr in Negative) sum -= ObjToNumUnsafe(expr.GetRes());
                res = sum;
            }
        }

        internal IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            // Each child is replaced in place by the result of f. Because of the as cast, a result
            // that is not an OptExprBase is stored as null. Returning this lets callers use the
            // call as the transformed expression.
            for (int i = 0, i_to = Positive.Count - 1; i <= i_to; i++) Positive[i] = f(Positive[i]) as OptExprBase;
            for (int i = 0, i_to = Negative.Count - 1; i <= i_to; i++) Negative[i] = f(Negative[i]) as OptExprBase;
            return this;
        }

        public IEnumerable<OptExprBase> GetPositive() => Positive;

        public IEnumerable<OptExprBase> GetNegative() => Negative;

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
        {
            var collector = new VarNameCollector(nn, ns, no);
            // The sequence is lazy, so children are walked only when it is enumerated, and a name
            // used in several terms appears once per use.
            return Positive.SelectMany(collector.CollectVarNames).Concat(Negative.SelectMany(collector.CollectNegVarNames));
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

        public override IOptExpr Openup() => this.TransformAllSubExprs(a => a.Openup());

        public override IOptExpr Optimize()
        {
            // Children are optimized first, so the type checks below see their final node classes.
            this.TransformAllSubExprs(OptimizeSub);
            // This check runs before null removal, so a string-typed subtrahend throws even where
            // the sum could otherwise collapse.
            if (Negative.Any(IsSubStringExpr)) throw new CannotSubStringExprException(this, Negative);
            // Null literals are dropped from Positive only; Negative keeps them.
            Positive.RemoveAll(IsNullLiteral);
            IOptExpr result;
            // A single remaining positive term with nothing subtracted replaces the whole node.
            if (Positive.Count == 1 && Negative.Count == 0)
            {
                result = Positive[0];
            }
            else if (Positive.Any(IsStringTerm))
            {
                if (Negative.Any()) throw new CannotSubStringExprException(this, Negative);
                var strPlus = new OptSOPlusExpr();
                // Literal terms are rewritten as string literals through ObjToStr so the string
                // sum can merge them; other terms are kept as they are.
                strPlus.Positive = Positive.ConvertAll(ToLiteralIfConstant);
                result = strPlus.Optimize();
            }
            else
            {
                var all = Positive.Concat(Negative);
                // All is true on an empty sequence, so a sum left with no terms after null removal
                // takes this branch with two empty lists.
                if (all.All(IsNumericExpr))
                {
                    var numPlus = new OptNNPlusExpr();
                    // These as casts cannot yield null, because every term has passed
                    // IsNumericExpr.
                    numPlus.Positive = Positive.ConvertAll(AsNumericExpr);
                    numPlus.Negative = Negative.ConvertAll(AsNumericTerm);
                    result = numPlus.Optimize();
                }
                else if (all.All(IsLiteralTerm))
                {
                    // Every term is a literal, so the sum is computed now. For example, literals 4
                    // and 1 minus 2 become the literal 3.
                    double sum = 0.0d;
                    foreach (var expr in Positive) sum += ObjToNumUnsafe(expr.GetRes());
                    foreach (var expr in Negative) sum -= ObjToNumUnsafe(expr.GetRes());
                    result = new OptNLiteralExpr(sum);
                }
                else result = this;
            }

            return result;
        }

        public override IEnumerable<Action> GetCalc()
        {
            var steps = new DiffCalcSteps();
            steps.expr = this;
            return steps;
        }

        public override void Save(BinaryWriter bw)
        {
            // The BinaryReader constructor starts reading at the first count, so whoever loads the
            // node must consume these two type bytes first.
            bw.Write((byte)OptExprTypes.OPlusExpr);
            bw.Write((byte)SubOptExprTypes.OOPlusExpr);
            bw.Write(Positive.Count);
            foreach (var expr in Positive) expr.Save(bw);
            bw.Write(Negative.Count);
            foreach (var expr in Negative) expr.Save(bw);
        }

        public OptOPlusExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
        {
            InitLists();
            // The reader must sit just after the two type bytes. A count of zero reads no
            // children, and each child is loaded with the same value arrays.
            for (int i = 1, i_to = br.ReadInt32(); i <= i_to; i++) Positive.Add(OptExprBase.Load(br, nvn, svn, ovn));
            for (int i = 1, i_to = br.ReadInt32(); i <= i_to; i++) Negative.Add(OptExprBase.Load(br, nvn, svn, ovn));
        }

        public override string ToString()
        {
            // Prints, for example, (a+b-c); with no positive terms it prints (-c).
            return $"({string.Join("+", Positive)}{string.Join("", Negative.Select(a => $"-{a.ToString()}"))})";
        }

        protected internal OptOPlusExpr() => InitLists();

        protected internal bool IsStringResult(OptExprBase a)
        {
            return a.GetRes() is string;
        }

        protected internal IOptExpr OptimizeSub(IOptExpr a)
        {
            // Optimizes, opens up, then optimizes again, so forms exposed by Openup are optimized
            // as well.
            return a.Optimize().Openup().Optimize();
        }

        protected internal bool IsSubStringExpr(OptExprBase a)
        {
            return a is OptSExprBase;
        }

        protected internal bool IsNullLiteral(OptExprBase a)
        {
            return a is OptNullLiteralExpr;
        }

        protected internal bool IsStringTerm(OptExprBase a)
        {
            return a is OptSExprBase;
        }

        protected internal OptExprBase ToLiteralIfConstant(OptExprBase a)
        {
            // Non-literal terms pass through unchanged.
            return !(a is IOptLiteralExpr) ? a : new OptSLiteralExpr(ObjToStr(a.GetRes()));
        }

        protected internal bool IsNumericExpr(OptExprBase a)
        {
            return a is OptNExprBase;
        }

        protected internal OptNExprBase AsNumericExpr(OptExprBase a)
        {
            return a as OptNExprBase;
        }

        protected internal OptNExprBase AsNumericTerm(OptExprBase a)
        {
            return a as OptNExprBase;
        }

        protected internal bool IsLiteralTerm(OptExprBase a)
        {
            return a is IOptLiteralExpr;
        }
    }
}
