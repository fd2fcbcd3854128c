/*
 * Literal nodes hold their value in res from construction and have no calc steps, so parents read
 * it directly. Save writes group 1 with kind 1, 2 or 3, as Load expects.
 */
using System.Globalization;
using System.IO;

namespace ExprParser
{
    public class OptNLiteralExpr : OptNExprBase, IOptLiteralExpr
    {
        /// <summary>
        /// Leaves res at 0.
        /// </summary>
        public OptNLiteralExpr()
        {
        }

        public OptNLiteralExpr(double res) => this.res = res;

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write((byte)1);
            bw.Write(res);
        }

        public override string ToString() => res.ToString(CultureInfo.InvariantCulture);
    }

    public class OptSLiteralExpr : OptSExprBase, IOptLiteralExpr
    {
        public OptSLiteralExpr(string res) => this.res = res;

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write((byte)2);
            bw.Write(res);
        }

        /// <summary>
        /// The text is quoted without escaping.
        /// </summary>
        public override string ToString() => "\"" + res + "\"";
    }

    /// <summary>
    /// The null literal: its kind is unknown, it counts as 0 in arithmetic and as "" in text.
    /// </summary>
    public class OptNullLiteralExpr : OptOExprBase, IOptLiteralExpr
    {
        /// <summary>
        /// Only the two tag bytes are written; res stays null.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write((byte)3);
        }

        public override string ToString() => "null";
    }
}
