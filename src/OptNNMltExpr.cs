/*
 * Holds the numeric product node and the text-repeat node whose count is numeric. Optimize first
 * optimizes each part, then drops literal 1s and folds the other literals into one constant.
 * Openup splices nested numeric products into one flat node. GetCalc lists each part's steps
 * before this node's Calc, which reads the parts' res fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExprParser
{
    /// <summary>
    /// Numeric product node: the product of Positive divided by each of Negative.
    /// </summary>
    public class OptNNMltExpr : OptNExprBase, IOptMltExpr
    {
        public List<OptNExprBase> Positive = new List<OptNExprBase>();
        public List<OptNExprBase> Negative = new List<OptNExprBase>();

        internal override void Calc()
        {
            // Starting from 1 means a node with no parts gives 1; dividing by a zero part follows
            // double rules and gives infinity or NaN.
            res = 1;
            for (var i = 0; i < Positive.Count; i++)
                res *= Positive[i].res;
            for (var i = 0; i < Negative.Count; i++)
                res /= Negative[i].res;
        }

        /// <summary>
        /// Each result is cast with as, so f has to keep every part numeric.
        /// </summary>
        internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            for (var i = 0; i < Positive.Count; i++)
                Positive[i] = f(Positive[i]) as OptNExprBase;
            for (var i = 0; i < Negative.Count; i++)
                Negative[i] = f(Negative[i]) as OptNExprBase;
            return this;
        }

        public override bool AnyNegative() => Negative.Any();
        public override IEnumerable<OptExprBase> GetPositive() => Positive;
        public override IEnumerable<OptExprBase> GetNegative() => Negative;

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
            => Positive.Concat(Negative).SelectMany(a => a.GetVarNames(nn, ns, no));

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));

        /// <summary>
        /// Nested numeric products are spliced in; one under a divisor has its sides swapped, so
        /// a/(b/c) becomes a*c/b.
        /// </summary>
        public override IOptExpr Openup()
        {
            // Parts are opened first, so splicing one level here is enough to flatten the whole
            // chain.
            TransformAllSubExprs(a => a.Openup());
            if (!Positive.Concat(Negative).Any(a => a is OptNNMltExpr))
                return this;
            var re = new OptNNMltExpr();
            foreach (var pr in Positive)
                if (pr is OptNNMltExpr prNN)
                {
                    re.Positive.AddRange(prNN.Positive);
                    re.Negative.AddRange(prNN.Negative);
                }
                else re.Positive.Add(pr);
            foreach (var nr in Negative)
                if (nr is OptNNMltExpr nrNN)
                {
                    re.Negative.AddRange(nrNN.Positive);
                    re.Positive.AddRange(nrNN.Negative);
                }
                else re.Negative.Add(nr);
            return re;
        }

        /// <summary>
        /// Literal 1s drop out; the other literals fold into one constant, which stands last.
        /// </summary>
        public override IOptExpr Optimize()
        {
            TransformAllSubExprs(a => a.Optimize().Openup().Optimize());
            // Only literals are dropped here; a variable whose value is 1 stays.
            Positive.RemoveAll(a => (a is IOptLiteralExpr) && (a.res == 1));
            Negative.RemoveAll(a => (a is IOptLiteralExpr) && (a.res == 1));
            // One multiplier with no divisor returns that part itself and drops this node.
            if ((Positive.Count == 1) && (Negative.Count == 0))
                return Positive[0];
            // ocount is the number of literals left. With fewer than two literals and at least one
            // other part there is nothing to fold, as in 2*x.
            var ocount = Positive.Concat(Negative).Count(a => a is IOptLiteralExpr);
            if ((ocount < 2) && (ocount < Positive.Count + Negative.Count))
                return this;
            var re = new OptNNMltExpr();
            var ost = 1.0;
            foreach (var pr in Positive)
                if (pr is IOptLiteralExpr) ost *= pr.res;
                else re.Positive.Add(pr);
            foreach (var nr in Negative)
                if (nr is IOptLiteralExpr) ost /= nr.res;
                else re.Negative.Add(nr);
            // When every part is a literal, 6/3 gives the literal 2, and 1*1, emptied above,
            // leaves ost at 1 and so gives the literal 1.
            if (ocount == Positive.Count + Negative.Count)
                return new OptNLiteralExpr(ost);
            // For 2*x*3/4, ost is 1.5 and is added after x, giving x*1.5.
            if (ost != 1) re.Positive.Add(new OptNLiteralExpr(ost));
            return re;
        }

        public override IEnumerable<Action> GetCalc() => Positive.Concat(Negative).SelectMany(a => a.GetCalc()).Append(Calc);

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)3);
            bw.Write((byte)1);
            // Each list is written as its count, then its parts in order.
            bw.Write(Positive.Count);
            foreach (var pr in Positive)
                pr.Save(bw);
            bw.Write(Negative.Count);
            foreach (var nr in Negative)
                nr.Save(bw);
        }

        public OptNNMltExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
        {
            var c_Positive = br.ReadInt32();
            for (var i = 1; i <= c_Positive; i++)
                Positive.Add((OptNExprBase)OptExprBase.Load(br, nvn, svn, ovn));
            var c_Negative = br.ReadInt32();
            for (var i = 1; i <= c_Negative; i++)
                Negative.Add((OptNExprBase)OptExprBase.Load(br, nvn, svn, ovn));
        }

        protected internal OptNNMltExpr()
        {
        }

        public override string ToString()
            => string.Format("({0}{1})", Positive.Any() ? string.Join("*", Positive) : "1", string.Join("", Negative.Select(a => "/" + a)));
    }

    /// <summary>
    /// Text repeated a number of times, where the count is known to be numeric. The repeat itself
    /// is that of OptSOMltExpr.
    /// </summary>
    public class OptSNMltExpr : OptSOMltExpr
    {
        protected internal OptSNMltExpr()
        {
        }

        public OptSNMltExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : base(br, nvn, svn, ovn)
        {
        }

        /// <summary>
        /// Folds to one text literal when both the text and the count are literals.
        /// </summary>
        public override IOptExpr Optimize()
        {
            TransformAllSubExprs(a => a.Optimize().Openup().Optimize());
            if (!(Base is IOptLiteralExpr) || !(Positive is IOptLiteralExpr))
                return this;
            // Literal parts already hold their res, so Calc can run now and its result becomes the
            // literal.
            Calc();
            return new OptSLiteralExpr(res);
        }

        public override void Save(BinaryWriter bw)
        {
            // Tags 3 and 2 make Load pick the reading constructor, which passes the stream to the
            // base.
            bw.Write((byte)3);
            bw.Write((byte)2);
            Base.Save(bw);
            Positive.Save(bw);
        }
    }
}
