/*
 * Represents a numeric sum as two lists of numeric terms, one added and one subtracted. The tree
 * passes (fixing variables, flattening, optimizing) reach each term through TransformAllSubExprs,
 * which replaces the terms in place and returns this node. Openup splices nested sums into one
 * level and flips signs where needed. Optimize then drops zero literals and folds literal terms
 * into one constant. GetCalc yields every term's steps before this node's Calc, so Calc reads res
 * values that are already computed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExprParser
{
    public class OptNNPlusExpr : OptNExprBase, IOptPlusExpr
    {
        /// <summary>
        /// Terms whose res is added to the result.
        /// </summary>
        public List<OptNExprBase> Positive = new List<OptNExprBase>();
        /// <summary>
        /// Terms whose res is subtracted from the result.
        /// </summary>
        public List<OptNExprBase> Negative = new List<OptNExprBase>();

        /// <summary>
        /// Assumes each term's res is already current, which the step order from GetCalc ensures.
        /// Example: Positive results 3 and 4 with Negative result 2 give 5.
        /// </summary>
        public void Calc()
        {
            res = 0;
            for (var i = 0; i < Positive.Count; i++)
                res += Positive[i].res;

            for (var i = 0; i < Negative.Count; i++)
                res -= Negative[i].res;
        }

        /// <summary>
        /// Changes the lists in place and returns this same node, so callers that keep the return
        /// value and callers that ignore it see the same tree.
        /// </summary>
        internal IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            for (var i = 0; i < Positive.Count; i++)
                Positive[i] = f(Positive[i]) as OptNExprBase;
            for (var i = 0; i < Negative.Count; i++)
                Negative[i] = f(Negative[i]) as OptNExprBase;
            return this;
        }

        public IEnumerable<OptExprBase> GetPositive() => Positive.Cast<OptExprBase>();
        public IEnumerable<OptExprBase> GetNegative() => Negative.Cast<OptExprBase>();

        /// <summary>
        /// Yields names from the positive terms first, then the negative ones, without removing
        /// duplicates.
        /// </summary>
        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
        {
            return Positive.SelectMany(a => a.GetVarNames(nn, ns, no)).Concat(
                Negative.SelectMany(a => a.GetVarNames(nn, ns, no)));
        }

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            return TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            return TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));
        }

        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            return TransformAllSubExprs(a => a.FinalFixVarExprs(sn, ss, so, nn, ns, no));
        }

        public override IOptExpr Openup()
        {
            TransformAllSubExprs(a => a.Openup());

            // The node is rebuilt only when some term is itself a plus expression; otherwise this
            // node is returned unchanged.
            if (Positive.Concat(Negative).Any(a => a is IOptPlusExpr))
            {
                // Only OptNNPlusExpr terms are spliced; any other term is copied over as it
                // stands.
                var re = new OptNNPlusExpr();
                foreach (var pr in Positive)
                    if (pr is OptNNPlusExpr prNN)
                    {
                        re.Positive.AddRange(prNN.Positive);
                        re.Negative.AddRange(prNN.Negative);
                    }
                    else re.Positive.Add(pr);

                // A subtracted sum flips the signs of its parts, so a-(b-c) becomes a-b+c.
                foreach (var pr in Negative)
                    if (pr is OptNNPlusExpr prNN)
                    {
                        re.Negative.AddRange(prNN.Positive);
                        re.Positive.AddRange(prNN.Negative);
                    }
                    else re.Negative.Add(pr);

                return re;
            }
            else return this;
        }

        /// <summary>
        /// Each term is optimized, flattened and optimized again, so zero literals and foldable
        /// constants that appear after flattening are also caught.
        /// </summary>
        public override IOptExpr Optimize()
        {
            TransformAllSubExprs(a => a.Optimize().Openup().Optimize());

            Positive.RemoveAll(a => (a is IOptLiteralExpr) && (a.res == 0));
            Negative.RemoveAll(a => (a is IOptLiteralExpr) && (a.res == 0));

            // A lone positive term replaces the sum itself. A lone negative term cannot, because
            // it still needs its minus sign.
            if ((Positive.Count == 1) && (Negative.Count == 0))
                return Positive[0];
            else
            {
                // If every term was removed above, ocount and the total are both zero, so the fold
                // branch below returns a fresh literal with nothing added to it.
                var ocount = Positive.Concat(Negative).Count(a => a is IOptLiteralExpr);
                if (ocount == Positive.Count + Negative.Count)
                {
                    // Every term is a literal, so the whole sum folds to one constant. Example:
                    // 5-2+1 gives 4.
                    var res = new OptNLiteralExpr();
                    foreach (var pr in Positive)
                        res.res += pr.res;
                    foreach (var nr in Negative)
                        res.res -= nr.res;
                    return res;
                }
                else if (ocount < 2)
                    return this;
                else
                {
                    // With two or more literals mixed with other terms, the literals are summed
                    // into ost and added as one positive literal at the end. Example: x+2-y+3
                    // becomes x-y+5. For x+2-2 the literals cancel, no literal is added, and the
                    // result is a new sum that holds only x.
                    var re = new OptNNPlusExpr();
                    var ost = 0.0;
                    foreach (var pr in Positive)
                        if (pr is IOptLiteralExpr) ost += pr.res;
                        else re.Positive.Add(pr);
                    foreach (var nr in Negative)
                        if (nr is IOptLiteralExpr) ost -= nr.res;
                        else re.Negative.Add(nr);
                    if (ost != 0) re.Positive.Add(new OptNLiteralExpr(ost));
                    return re;
                }
            }
        }

        /// <summary>
        /// The steps of all terms come first and this node's Calc comes last. Callers must run the
        /// steps in this order.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var step in Positive.Concat(Negative).SelectMany(a => a.GetCalc())) yield return step;
            yield return () => Calc();
        }

        public override void Save(BinaryWriter bw)
        {
            // The type byte is followed by the tag 1, which marks the numeric variant; the string
            // sum writes 2. After that come the count and terms of each list.
            bw.Write((byte)OptExprTypes.OPlusExpr);
            bw.Write((byte)1);
            bw.Write(Positive.Count);
            foreach (var pr in Positive)
                pr.Save(bw);
            bw.Write(Negative.Count);
            foreach (var nr in Negative)
                nr.Save(bw);
        }

        /// <summary>
        /// Reads from the positive count onward: a count, then that many terms through
        /// OptExprBase.Load, and then the same for the negative list.
        /// </summary>
        public OptNNPlusExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
        {
            var c_Positive = br.ReadInt32();
            for (var i = 1; i <= c_Positive; i++)
                Positive.Add((OptNExprBase)OptExprBase.Load(br, nvn, svn, ovn));
            var c_Negative = br.ReadInt32();
            for (var i = 1; i <= c_Negative; i++)
                Negative.Add((OptNExprBase)OptExprBase.Load(br, nvn, svn, ovn));
        }

        /// <summary>
        /// Used by Openup and Optimize to build empty sums before filling their lists.
        /// </summary>
        protected internal OptNNPlusExpr()
        {
        }

        public override string ToString()
        {
            // Example: Positive a and b with Negative c gives "(a+b-c)". With Positive empty this
            // gives "(-c)".
            return string.Format("({0}{1})", string.Join("+", Positive), string.Join("", Negative.Select(a => "-" + a.ToString())));
        }
    }
}
