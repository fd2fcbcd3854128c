/*
 * Represents a product and quotient of sub-expressions: factors in Positive are multiplied and
 * factors in Negative divide the result. Optimize optimizes and flattens the children through
 * Openup and drops literal ones. It then returns a lone factor, hands the work to a string-repeat
 * node (OptSOMltExpr) or an all-numeric node (OptNNMltExpr), or folds numeric and null literals
 * into one constant. GetCalc puts every child's Calc before this node's own, so Calc can read
 * child results through GetRes. Save writes two tag bytes, then each list with its count; the
 * reading constructor expects the tags to be already consumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
    public class OptOMltExpr : OptOExprBase, IOptMltExpr
    {
        public List<OptExprBase> Positive;
        public List<OptExprBase> Negative;
        protected internal OptOMltExpr()
        {
            this.Positive = new List<OptExprBase>();
            this.Negative = new List<OptExprBase>();
        }

        /// <summary>
        /// Has two modes. If any factor yields a string, the result is that one string repeated.
        /// Otherwise the result is the double product of the Positive factors divided by the
        /// Negative ones.
        /// </summary>
        internal override void Calc()
        {
            if (Positive.Concat(Negative).Any(a => a.GetRes() is string))
            {
                // In string mode any divisor throws, whatever its value.
                if (Negative.Any())
                    throw new CannotDivStringExprException(this, Positive, Negative);
                // Holds the product of the numeric factors, which becomes the repeat count.
                double nres = 1;
                string sres = null;
                for (int i = 0; i < Positive.Count; i++)
                {
                    var b = Positive[i].GetRes();
                    if (b is string a)
                    {
                        // Only one string factor is allowed; a second one throws.
                        if (sres is null)
                            sres = a;
                        else throw new CannotMltALotStringsException(this, Positive.Select(x => x.GetRes()).Where(x => x is string));
                    }
                    else
                    {
                        if (b is null)
                        {
                            // A null factor makes the whole result the empty string and ends Calc
                            // at once, before any later factors are checked.
                            res = "";
                            return;
                        }
                        nres *= (double)b;
                    }
                }

                if (double.IsNaN(nres) || double.IsInfinity(nres)) throw new CannotConvertToIntException(this, nres);
                // Rounds half up by adding 0.5 and taking the floor: 0.5 repeats once and 0.49
                // zero times.
                System.Numerics.BigInteger n = new System.Numerics.BigInteger(Math.Floor(nres + 0.5));
                if (n < 0) throw new CanNotMltNegStringException(this, n);

                // The total length is checked as a BigInteger before the StringBuilder is sized.
                // For example, "ab" times 3 needs 6 chars, while a length past int.MaxValue
                // throws.
                System.Numerics.BigInteger rn = n * sres.Length;
                if (rn > int.MaxValue)
                    throw new TooBigStringException(this, rn);
                var r = new StringBuilder((int)rn);
                var c = (int)n;
                for (int i = 1; i <= c; i++)
                    r.Append(sres);

                res = r.ToString();
            }
            else
            {
                // A null factor counts as zero. So 5*null gives 0, 5/null gives +Infinity and
                // 0/null gives NaN, following double rules. With no Positive factors the numerator
                // is 1.
                var v = 1d;
                for (int i = 0; i < Positive.Count; i++)
                    if (Positive[i].GetRes() is null) v *= 0; else v *= ((double)Positive[i].GetRes());
                for (int i = 0; i < Negative.Count; i++)
                    if (Negative[i].GetRes() is null) v /= 0; else v /= ((double)Negative[i].GetRes());
                res = v;
            }
        }

        /// <summary>
        /// Replaces each child in place with f's result. The as cast stores null for a result that
        /// is not an OptExprBase.
        /// </summary>
        internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            for (int i = 0; i < Positive.Count; i++)
                Positive[i] = f(Positive[i]) as OptExprBase;
            for (int i = 0; i < Negative.Count; i++)
                Negative[i] = f(Negative[i]) as OptExprBase;
            return this;
        }


        public override bool AnyNegative() => Negative.Any();
        public override IEnumerable<OptExprBase> GetPositive() => Positive;
        public override IEnumerable<OptExprBase> GetNegative() => Negative;

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
            => Positive.SelectMany(a => a.GetVarNames(nn, ns, no))
            .Concat(Negative.SelectMany(a => a.GetVarNames(nn, ns, no)));

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));
        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));

        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.FinalFixVarExprs(sn, ss, so, nn, ns, no));

        /// <summary>
        /// After the children are opened, any child that is itself a multiplication is spliced in.
        /// A child from Positive keeps the sides of its factors, and a child from Negative swaps
        /// them, so a/(b/c) becomes a*c/b in a new node.
        /// </summary>
        public override IOptExpr Openup()
        {
            this.TransformAllSubExprs(
         a => { return a.Openup(); });
            if (Positive.Concat(Negative).Any(a => a is IOptMltExpr))
            {
                var res = new OptOMltExpr();
                foreach (var i in Positive)
                    if (i is IOptMltExpr b)
                    {
                        res.Positive.AddRange(b.GetPositive());
                        res.Negative.AddRange(b.GetNegative());
                    }
                    else res.Positive.Add(i);
                foreach (var i in Negative)
                    if (i is IOptMltExpr b)
                    {
                        res.Negative.AddRange(b.GetPositive());
                        res.Positive.AddRange(b.GetNegative());
                    }
                    else res.Negative.Add(i);
                return res;
            }
            else return this;
        }



        public override IOptExpr Optimize()
        {
            this.TransformAllSubExprs(a => a.Optimize().Openup().Optimize());
            // Literal factors equal to 1 are dropped. String-typed nodes are excluded from this
            // test.
            Positive.RemoveAll(a =>
                    !(a is OptSExprBase)
                    && a is IOptLiteralExpr
                    && ObjToNumUnsafe(a.GetRes()) == 1);
            Negative.RemoveAll(a =>
                    !(a is OptSExprBase)
                    && a is IOptLiteralExpr
                    && ObjToNumUnsafe(a.GetRes()) == 1);
            // The node is replaced by a lone positive factor. If both lists are empty it goes on.
            if (Positive.Count == 1 && Negative.Count == 0)
                return Positive[0];
            var pn = Positive.Concat(Negative);
            // Counts the string-typed factors. pn is lazy, so it always sees the lists after the
            // removals above.
            var pnc = pn.Count(a => a is OptSExprBase);
            if (pnc > 1)
                throw new CannotMltALotStringsException(this, pn.Where(a => a is OptSExprBase));
            else if (pnc == 1)
            {
                if (Negative.Any())
                    throw new CannotDivStringExprException(this, Positive, Negative);
                // A single string factor becomes Base, and the remaining factors form a new
                // multiplication used as the repeat count.
                var res = new OptSOMltExpr();
                var pm = new OptOMltExpr();
                foreach (var a in Positive)
                    if (a is OptSExprBase b) res.Base = b;
                    else pm.Positive.Add(a);
                res.Positive = pm;
                return res.Optimize();
            }
            else if (pn.All(a => a is OptNExprBase))
            {
                // When every factor is numeric-typed, the same lists move to OptNNMltExpr.
                var res = new OptNNMltExpr();
                res.Positive = Positive.ConvertAll<OptNExprBase>(a => a as OptNExprBase);
                res.Negative = Negative.ConvertAll<OptNExprBase>(a => a as OptNExprBase);
                return res.Optimize();
            }
            else if (pn.Count(a => a is IOptLiteralExpr) < 2) return this;
            else
            {
                // Numeric literals fold into res, and null literals count as zero; other factors
                // are kept. For example, 2*x*3/4 becomes x*1.5.
                var folded = new OptOMltExpr();
                double res = 1;
                foreach (var a in Positive)
                    if (a is OptNLiteralExpr aa) res *= aa.res;
                    else if (a is OptNullLiteralExpr) res *= 0;
                    else folded.Positive.Add(a);
                foreach (var a in Negative)
                    if (a is OptNLiteralExpr aa) res /= aa.res;
                    else if (a is OptNullLiteralExpr) res /= 0;
                    else folded.Negative.Add(a);
                // A result of 1 adds no factor. A NaN result replaces the whole node, other
                // factors included, while an infinity is kept as a factor.
                if (res != 1)
                {
                    if (double.IsNaN(res))
                    {
                        return new OptNLiteralExpr(double.NaN);
                    }
                    folded.Positive.Add(new OptNLiteralExpr(res));
                }
                return folded;
            }
        }

        /// <summary>
        /// Post-order: Positive children, then Negative children, then this node's Calc.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
            => Positive.SelectMany(a => a.GetCalc())
            .Concat(Negative.SelectMany(a => a.GetCalc())).Append(Calc);

        public override void Save(BinaryWriter bw)
        {
            // Tag bytes 3 then 4 mark this node type, and an Int32 count precedes each list.
            bw.Write((byte)3); bw.Write((byte)4);
            bw.Write(Positive.Count);
            foreach (var a in Positive) a.Save(bw);
            bw.Write(Negative.Count);
            foreach (var a in Negative) a.Save(bw);
        }

        /// <summary>
        /// Reads the counts and children written by Save. nvn, svn and ovn are passed to every
        /// child load.
        /// </summary>
        public OptOMltExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : this()
        {
            var c = br.ReadInt32();
            for (int i = 1; i <= c; i++) Positive.Add(OptExprBase.Load(br, nvn, svn, ovn));
            var c2 = br.ReadInt32();
            for (int i = 1; i <= c2; i++) Negative.Add(OptExprBase.Load(br, nvn, svn, ovn));
        }

        /// <summary>
        /// Gives Positive [a,b] with Negative [c] as "(a*b/c)". An empty Positive prints the
        /// numerator 1, as in "(1/c)".
        /// </summary>
        public override string ToString()
        {
            var s = "";
            if (!Positive.Any())
                s = $"(1{string.Join("", Negative.Select(a => "/" + a))})";
            else
                s = $"({string.Join("*", Positive)}{string.Join("", Negative.Select(a => "/" + a))})";
            return s;
        }

    }
}
