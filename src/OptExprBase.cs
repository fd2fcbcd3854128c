/*
 * Defines the contract every optimized node follows, along with the shared base classes. A node
 * tree is bound to value arrays, optimized and opened up, and then evaluated by running the
 * actions from GetCalc in order. Parts run first, so each node's Calc finds its parts' results
 * already stored in their res fields. Save writes a group byte and a kind byte before the node's
 * data, and Load reads them back into the matching node type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ExprParser
{
    public interface IOptExpr
    {
        object GetRes();
        /// <summary>
        /// nn, ns and no are the name lists of numeric, text and unknown-kind variables; sn, ss and
        /// so are the value arrays with the same indexes.
        /// </summary>
        IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no);
        IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);
        IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no);
        IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);
        IOptExpr Openup();
        IOptExpr Optimize();
        /// <summary>
        /// After all returned actions have run in order, GetRes gives this node's value.
        /// </summary>
        IEnumerable<Action> GetCalc();
        void Save(BinaryWriter bw);
    }

    public interface IOptPlusExpr : IOptExpr
    {
        IEnumerable<OptExprBase> GetPositive();
        IEnumerable<OptExprBase> GetNegative();
    }

    public interface IOptMltExpr : IOptExpr
    {
        IEnumerable<OptExprBase> GetPositive();
        IEnumerable<OptExprBase> GetNegative();
    }

    public interface IOptPowExpr : IOptExpr
    {
        IEnumerable<OptExprBase> GetPositive();
    }

    public interface IOptLiteralExpr : IOptExpr
    {
    }

    /// <summary>
    /// Tag bytes that Save writes first; the second byte tells the kinds of one group apart.
    /// </summary>
    public enum OptExprTypes : byte { OPlusExpr = 2 }

    public enum SubOptExprTypes : byte { OOPlusExpr = 3, OSPlusExpr = 4 }

    /// <summary>
    /// Base of every node. A node's value is in the res field of its typed base after its calc
    /// steps have run. The defaults are those of a leaf: no names, no parts and no steps.
    /// </summary>
    public abstract class OptExprBase : IOptExpr
    {
        public abstract object GetRes();
        public virtual IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => new string[0];
        public virtual IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => this;
        public virtual IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => this;
        public virtual IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) => this;
        public virtual IOptExpr Openup() => this;
        public virtual IOptExpr Optimize() => this;
        public virtual IEnumerable<Action> GetCalc() => new Action[0];
        public abstract void Save(BinaryWriter bw);

        internal virtual void Calc()
        {
        }

        /// <summary>
        /// Replaces each part with f applied to it, in place, and returns this node; a leaf has no
        /// parts.
        /// </summary>
        internal virtual IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f) => this;

        public virtual bool AnyNegative() => false;
        public virtual IEnumerable<OptExprBase> GetPositive() => new OptExprBase[0];
        public virtual IEnumerable<OptExprBase> GetNegative() => new OptExprBase[0];

        /// <summary>
        /// Reads the two tag bytes and the node that follows them; variables are bound to the
        /// given value arrays.
        /// </summary>
        public static OptExprBase Load(BinaryReader br, double[] numValues, string[] strValues, object[] objValues)
        {
            var group = br.ReadByte();
            var kind = br.ReadByte();
            // The two bytes make one key, so group 3 with kind 1 gives 0x301, a numeric product.
            switch (group * 256 + kind)
            {
                case 0x101: return new OptNLiteralExpr(br.ReadDouble());
                case 0x102: return new OptSLiteralExpr(br.ReadString());
                case 0x103: return new OptNullLiteralExpr();
                case 0x201: return new OptNNPlusExpr(br, numValues, strValues, objValues);
                case 0x202: return new OptSSPlusExpr(br, numValues, strValues, objValues);
                case 0x203: return new OptOPlusExpr(br, numValues, strValues, objValues);
                case 0x204: return new OptSOPlusExpr(br, numValues, strValues, objValues);
                case 0x301: return new OptNNMltExpr(br, numValues, strValues, objValues);
                case 0x302: return new OptSNMltExpr(br, numValues, strValues, objValues);
                case 0x303: return new OptSOMltExpr(br, numValues, strValues, objValues);
                case 0x304: return new OptOMltExpr(br, numValues, strValues, objValues);
                case 0x401: return new OptNPowExpr(br, numValues, strValues, objValues);
                case 0x402: return new OptOPowExpr(br, numValues, strValues, objValues);
                // The name is read before the index, in the order the Save methods write them; the
                // node reads the given array at that index.
                case 0x501: return new OptNVarExpr(br.ReadString(), numValues, br.ReadInt32());
                case 0x502: return new OptSVarExpr(br.ReadString(), strValues, br.ReadInt32());
                case 0x503: return new OptOVarExpr(br.ReadString(), objValues, br.ReadInt32());
                // The conversion's ifnot action is not stored, so a loaded conversion never runs
                // one.
                case 0x601: return new OptNConvExpr(Load(br, numValues, strValues, objValues), null);
                case 0x602: return new OptSConvExpr(Load(br, numValues, strValues, objValues));
                default: throw new InvalidDataException($"Unknown expression tag {group},{kind}");
            }
        }

        /// <summary>
        /// A text node is returned as is; any other node is wrapped in a conversion to text.
        /// </summary>
        public static OptSExprBase AsStrExpr(OptExprBase a) => a as OptSExprBase ?? new OptSConvExpr(a);

        /// <summary>
        /// Gives a numeric node for a; ifnot runs instead when a is, or at run time gives, text.
        /// </summary>
        public static OptNExprBase AsDefinitelyNumExpr(OptExprBase a, Action ifnot)
        {
            // A node already known to be text runs ifnot now; if ifnot returns, the node is still
            // wrapped.
            if (a is OptSExprBase) ifnot?.Invoke();
            return a as OptNExprBase ?? new OptNConvExpr(a, ifnot);
        }

        /// <summary>
        /// A double gives its invariant form, so 2.5 becomes "2.5"; null gives "", and any other
        /// non-string type throws InvalidCastException.
        /// </summary>
        public static string ObjToStr(object o) => o is double d ? d.ToString(CultureInfo.InvariantCulture) : (string)o ?? "";

        /// <summary>
        /// Text is parsed in the invariant culture, so "abc" throws FormatException.
        /// </summary>
        public static double ObjToNum(object o) => o is string s ? double.Parse(s, CultureInfo.InvariantCulture) : ObjToNumUnsafe(o);

        /// <summary>
        /// null counts as 0; any value other than a boxed double throws InvalidCastException.
        /// </summary>
        public static double ObjToNumUnsafe(object o) => o is null ? 0 : (double)o;
    }

    public abstract class OptNExprBase : OptExprBase
    {
        /// <summary>
        /// Set by Calc or at construction, and read by the Calc of parent nodes.
        /// </summary>
        public double res;

        public override object GetRes() => res;
    }

    public abstract class OptSExprBase : OptExprBase
    {
        public string res;

        public override object GetRes() => res;
    }

    public abstract class OptOExprBase : OptExprBase
    {
        public object res;

        public override object GetRes() => res;
    }
}
