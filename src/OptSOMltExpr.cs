/*
 * Represents a string expression (Base) repeated a number of times given by Positive. Calc reads
 * both child results, rounds the count and builds the repeated string; GetCalc runs both children
 * first. Openup merges a Base that is itself a multiplication into an OptSNMltExpr with an
 * OptNNMltExpr count. Optimize hands a numeric-typed count to OptSNMltExpr and folds literal
 * counts of 0 and 1. Save writes tags 3,3 and then Base and Positive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
    public class OptSOMltExpr : OptSExprBase, IOptMltExpr
    {
        public OptSExprBase Base = null;
        public OptExprBase Positive;

        protected internal OptSOMltExpr()
        {
        }

        internal override void Calc()
        {
            // Reads Base.res directly and the count through GetRes, so both must already be
            // calculated, as the GetCalc order ensures. A null count gives the empty string.
            var s = Base.res;
            var count = Positive.GetRes();
            if (count is null) res = "";
            else
            {
                if (count is string)
                    throw new CannotMltALotStringsException(this, Base, count);
                // The count is rounded half up, by adding 0.5 and taking the floor, so 2.4
                // repeats twice, 2.5 three times and -1 stays -1.
                double dres = (double)count;
                // NaN and infinite counts are rejected before conversion to BigInteger.
                if (double.IsNaN(dres) || double.IsInfinity(dres)) throw new CannotConvertToIntException(this, dres);
                System.Numerics.BigInteger n = new System.Numerics.BigInteger(Math.Floor(dres + 0.5));
                if (n < 0) throw new CanNotMltNegStringException(this, n);

                // For example, "xyz" repeated 4 times needs 12 chars. A total past int.MaxValue
                // throws before allocation.
                System.Numerics.BigInteger rn = n * s.Length;
                if (rn > int.MaxValue)
                    throw new TooBigStringException(this, rn);
                var r = new StringBuilder((int)rn);
                var c = (int)n;
                for (int i = 1; i <= c; i++)
                    r.Append(s);

                res = r.ToString();
            }
        }

        internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            // The as cast stores null in Base if f returns a node that is not string-typed.
            Base = f(Base) as OptSExprBase;
            Positive = f(Positive) as OptExprBase;
            return this;
        }

        public override bool AnyNegative() => false;
        /// <summary>
        /// Exposes Base and the count as two positive factors, so an enclosing OptOMltExpr.Openup
        /// can splice this node in.
        /// </summary>
        public override IEnumerable<OptExprBase> GetPositive() => new OptExprBase[]{Base,Positive};
        public override IEnumerable<OptExprBase> GetNegative() => new OptExprBase[0];

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no)
            => Base.GetVarNames(nn, ns, no).Concat(Positive.GetVarNames(nn, ns, no));

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));
        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));

        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.FinalFixVarExprs(sn, ss, so, nn, ns, no));

        /// <summary>
        /// If the opened Base is a multiplication, its single string factor becomes the new Base.
        /// Its numeric factors go into the count, and other factors are converted with
        /// AsDefinitelyNumExpr, which is given a throwing fallback.
        /// </summary>
        public override IOptExpr Openup()
        {
            this.TransformAllSubExprs(
         a => { return a.Openup(); });
            if (Base is IOptMltExpr d)
            {
                var res = new OptSNMltExpr();
                var pm = new OptNNMltExpr();
                res.Positive = pm;
                foreach (var i in d.GetPositive())
                {
                    if (i is OptSExprBase b)
                    {
                        if (res.Base is null) res.Base = b;
                        else throw new CannotMltALotStringsException(this, res.Base, i);
                    }
                    else if (i is OptNExprBase c) pm.Positive.Add(c);
                    else pm.Positive.Add(AsDefinitelyNumExpr(i, () => throw new CannotMltALotStringsException(null, null, null)));
                }
                // A string divisor throws; numeric divisors join the count's Negative list.
                foreach (var i in d.GetNegative())
                {
                    if (i is OptSExprBase b) throw new CannotDivStringExprException(this, d.GetPositive(), d.GetNegative());
                    else if (i is OptNExprBase c) pm.Negative.Add(c);
                    else pm.Negative.Add(AsDefinitelyNumExpr(i, () => throw new CannotDivStringExprException(null, null, null)));
                }
                // A multiplicative count is merged factor by factor. So Base s*2 with count 3/4
                // becomes Base s with count 2*3/4.
                if (Positive is IOptMltExpr e)
                {
                    pm.Positive.AddRange(e.GetPositive().Select(a => AsDefinitelyNumExpr(a, () => throw new CannotMltALotStringsException(null, null))));
                    pm.Negative.AddRange(e.GetNegative().Select(a => AsDefinitelyNumExpr(a, () => throw new CannotDivStringExprException(null, null, null))));
                }
                else pm.Positive.Add(AsDefinitelyNumExpr(Positive, () => throw new CannotMltALotStringsException(null, null)));
                return res;
            }
            else return this;
        }

        public override IOptExpr Optimize()
        {
            this.TransformAllSubExprs(a => a.Optimize().Openup().Optimize());
            // A string-typed count throws, and a numeric-typed one moves to OptSNMltExpr.
            if (Positive is OptSExprBase b) throw new CannotMltALotStringsException(this, Base, Positive);
            if (Positive is OptNExprBase c) return new OptSNMltExpr() { Base = Base, Positive = c }.Optimize();
            // A literal count of 0 gives the empty string literal and 1 gives Base itself. Any
            // other literal keeps the node.
            if (Positive is IOptLiteralExpr)
                { var n = ObjToNum(Positive.GetRes()); if (n == 0) return new OptSLiteralExpr(""); else if (n == 1) return Base; else return this; }
            return this;
        }

        /// <summary>
        /// Base, then the count, then this node's Calc.
        /// </summary>
        public override IEnumerable<Action> GetCalc() => new List<IOptExpr> { this.Base, Positive }.SelectMany(a => a.GetCalc()).Append(Calc);

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)3); bw.Write((byte)3);
            Base.Save(bw); Positive.Save(bw);
        }

        public OptSOMltExpr(BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : this()
        {
            // The explicit cast throws if the loaded node is not string-typed.
            Base = (OptSExprBase)OptExprBase.Load(br, nvn, svn, ovn);
            Positive = OptExprBase.Load(br, nvn, svn, ovn);
        }

        public override string ToString()
        {
            // Prints as "(s*3)" for Base s and count 3.
            return $"({Base}*{Positive})";
        }
    }
}
