/*
 * Represents string concatenation as an ordered list of string terms, with no subtracted part. It
 * shares the pass structure of the numeric sum: TransformAllSubExprs rewrites each term in place
 * for fixing variables, flattening and optimizing. Openup splices nested concatenations. Optimize
 * drops empty literals and merges literals while keeping their order, since concatenation order
 * matters. GetCalc runs all term steps before Calc joins their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
    public class OptSSPlusExpr : OptSExprBase, IOptPlusExpr
    {
        /// <summary>
        /// Terms joined in list order; order is significant.
        /// </summary>
        public List<OptSExprBase> Positive = new List<OptSExprBase>();

        /// <summary>
        /// Example: terms with res "ab" and "c" give "abc". Each term's res must already be
        /// computed.
        /// </summary>
        internal void Calc()
        {
            res = "";
            for (var i = 0; i < Positive.Count; i++)
                res += Positive[i].res;
        }

        internal IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            for (var i = 0; i < Positive.Count; i++)
                Positive[i] = f(Positive[i]) as OptSExprBase;
            return this;
        }

        public IEnumerable<OptExprBase> GetPositive() => Positive.Cast<OptExprBase>();
        /// <summary>
        /// Returns an empty array because concatenation has nothing to subtract, which satisfies
        /// IOptPlusExpr.
        /// </summary>
        public IEnumerable<OptExprBase> GetNegative() => new OptExprBase[0];

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
        {
            return Positive.SelectMany(a => a.GetVarNames(nn, ns, no));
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

            // Splices any term that is both a plus expression and a string expression. Only its
            // positive parts are taken, each converted through OptExprBase.AsStrExpr.
            if (Positive.Any(a => a is IOptPlusExpr && a is OptSExprBase))
            {
                var re = new OptSSPlusExpr();
                foreach (var pr in Positive)
                    if (pr is IOptPlusExpr prNN && pr is OptSExprBase)
                        re.Positive.AddRange(prNN.GetPositive().Select(a => OptExprBase.AsStrExpr(a)));
                    else
                        re.Positive.Add(pr);

                return re;
            }
            else
                return this;
        }

        public override IOptExpr Optimize()
        {
            TransformAllSubExprs(a => a.Optimize().Openup().Optimize());

            // Empty literals add nothing to a concatenation, so they are dropped before counting.
            Positive.RemoveAll(a => (a is IOptLiteralExpr) && (a.res == ""));

            // If all terms were removed, SCount and Count are both zero, so the branch below
            // returns an empty string literal.
            if (Positive.Count == 1)
                return Positive[0];
            else
            {
                var SCount = Positive.Count(a => a is IOptLiteralExpr);
                if (SCount == Positive.Count)
                {
                    var ost = new StringBuilder();
                    foreach (var pr in Positive)
                        ost.Append(pr.res);
                    return new OptSLiteralExpr(ost.ToString());
                }
                else if (SCount < 2)
                    return this;
                else
                {
                    // Only runs of adjacent literals are merged, because moving a literal past
                    // another term would change the text. Example: "a"+"b"+x+"c" becomes
                    // "ab"+x+"c".
                    var re = new OptSSPlusExpr();
                    var ost = new StringBuilder();
                    // True while a run of literals is being collected into ost and has not yet
                    // been written.
                    var pending = false;
                    foreach (var pr in Positive)
                        if (pr is IOptLiteralExpr)
                        {
                            pending = true;
                            ost.Append((pr as OptSLiteralExpr).res);
                        }
                        else
                        {
                            if (pending)
                            {
                                pending = false;
                                // The length check guards against adding an empty literal from a
                                // run.
                                if (ost.Length != 0) re.Positive.Add(new OptSLiteralExpr(ost.ToString()));
                                ost.Clear();
                            }
                            re.Positive.Add(pr);
                        }

                    // Flushes a literal run that reaches the end of the list.
                    if (pending)
                    {
                        if (ost.Length != 0) re.Positive.Add(new OptSLiteralExpr(ost.ToString()));
                        ost.Clear();
                    }

                    return re;
                }
            }
        }

        public override IEnumerable<Action> GetCalc()
        {
            // Term steps come first and Calc last, so the joined res uses current term values.
            foreach (var step in Positive.SelectMany(a => a.GetCalc())) yield return step;
            yield return () => Calc();
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)OptExprTypes.OPlusExpr);
            // Tag 2 marks the string variant after the shared type byte.
            bw.Write((byte)2);
            bw.Write(Positive.Count);
            foreach (var pr in Positive)
                pr.Save(bw);
        }

        /// <summary>
        /// Reads the term count, then that many terms through OptExprBase.Load, in the order Save
        /// wrote them.
        /// </summary>
        public OptSSPlusExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
        {
            var c_Positive = br.ReadInt32();
            for (var i = 1; i <= c_Positive; i++)
                Positive.Add((OptSExprBase)OptExprBase.Load(br, nvn, svn, ovn));
        }

        protected internal OptSSPlusExpr()
        {
        }

        public override string ToString()
        {
            // Example: terms a and b give "(a+b)".
            return string.Format("({0})", string.Join("+", Positive));
        }
    }
}
