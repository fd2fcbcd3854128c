/*
 * Holds the variable nodes and the conversions between kinds. A variable is read by name, then
 * bound by FixVarExprs to a value array and an index; after that, its one calc step copies the
 * value at that index into res. UnFixVarExprs turns any bound variable back into an unbound
 * unknown-kind one. The conversion nodes wrap a part of one kind so that a parent of another kind
 * can read it. During Optimize they drop out when the part already has the wanted kind, or fold
 * when it is a literal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExprParser
{
    /// <summary>
    /// A variable of unknown kind: by name only until FixVarExprs binds it to a place in the
    /// value arrays, as a numeric, a text or an unknown-kind variable.
    /// </summary>
    public class OptOVarExpr : OptOExprBase
    {
        public string Name;
        /// <summary>
        /// vals is null and idx is -1 until the node is bound; only the array reference is kept, so
        /// the owner's writes to the array are seen here.
        /// </summary>
        private object[] vals;
        private int idx;

        public OptOVarExpr(string Name, object[] vals = null, int idx = -1)
        {
            this.Name = Name;
            this.vals = vals;
            this.idx = idx;
        }

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => new[] { Name };

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            // Numeric names are checked first, then text, then unknown kind; the index is the
            // name's place in that list, which matches its slot in the value array.
            if (nn.Contains(Name)) return new OptNVarExpr(Name, sn, Array.IndexOf(nn, Name));
            if (ns.Contains(Name)) return new OptSVarExpr(Name, ss, Array.IndexOf(ns, Name));
            // A name found in no list stays unbound.
            return no.Contains(Name) ? new OptOVarExpr(Name, so, Array.IndexOf(no, Name)) : this;
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => new OptOVarExpr(Name);

        /// <summary>
        /// An unbound variable has no step, so res stays null and the variable counts as null.
        /// </summary>
        public override IEnumerable<Action> GetCalc() => idx < 0 ? new Action[0] : new Action[] { () => res = vals[idx] };

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)3);
            bw.Write(Name);
            // An unbound node writes -1, and Load then rebuilds it with no step again.
            bw.Write(idx);
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Keeps its binding when FixVarExprs runs, because the base default returns this; only
    /// UnFixVarExprs drops it.
    /// </summary>
    public class OptNVarExpr : OptNExprBase
    {
        public string Name;
        private double[] vals;
        private int idx;

        public OptNVarExpr(string Name, double[] vals, int idx)
        {
            this.Name = Name;
            this.vals = vals;
            this.idx = idx;
        }

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => new[] { Name };

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => new OptOVarExpr(Name);

        /// <summary>
        /// The lambda reads the array when the step runs, so it sees values the owner wrote before
        /// running the steps.
        /// </summary>
        public override IEnumerable<Action> GetCalc() => new Action[] { () => res = vals[idx] };

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)1);
            bw.Write(Name);
            bw.Write(idx);
        }

        public override string ToString() => Name;
    }

    public class OptSVarExpr : OptSExprBase
    {
        public string Name;
        private string[] vals;
        private int idx;

        public OptSVarExpr(string Name, string[] vals, int idx)
        {
            this.Name = Name;
            this.vals = vals;
            this.idx = idx;
        }

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => new[] { Name };

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => new OptOVarExpr(Name);

        public override IEnumerable<Action> GetCalc() => new Action[] { () => res = vals[idx] };

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)2);
            bw.Write(Name);
            bw.Write(idx);
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Numeric view of an operand of another kind: null is 0 and text is read as a number, unless
    /// ifnot is set, which then runs instead.
    /// </summary>
    public class OptNConvExpr : OptNExprBase
    {
        public OptExprBase Operand;
        /// <summary>
        /// Runs when the part gives text at run time; it is not saved.
        /// </summary>
        private Action ifnot;

        public OptNConvExpr(OptExprBase Operand, Action ifnot)
        {
            this.Operand = Operand;
            this.ifnot = ifnot;
        }

        internal override void Calc()
        {
            var o = Operand.GetRes();
            // If ifnot returns, the text is still parsed, so "2.5" gives 2.5.
            if (o is string && ifnot != null) ifnot();
            res = ObjToNum(o);
        }

        internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            Operand = f(Operand) as OptExprBase;
            return this;
        }

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => Operand.GetVarNames(nn, ns, no);

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));

        public override IOptExpr Openup() => TransformAllSubExprs(a => a.Openup());

        public override IOptExpr Optimize()
        {
            TransformAllSubExprs(a => a.Optimize().Openup().Optimize());
            // A numeric part needs no conversion and replaces this node.
            if (Operand is OptNExprBase n) return n;
            if (!(Operand is IOptLiteralExpr)) return this;
            // A literal is converted now: null gives 0, and for a text literal ifnot, if set, runs
            // during optimizing.
            Calc();
            return new OptNLiteralExpr(res);
        }

        /// <summary>
        /// The part's steps come first, so Calc finds the part's res already set.
        /// </summary>
        public override IEnumerable<Action> GetCalc() => Operand.GetCalc().Append(Calc);

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)6);
            bw.Write((byte)1);
            Operand.Save(bw);
        }

        /// <summary>
        /// Prints only the part, so the conversion does not show.
        /// </summary>
        public override string ToString() => Operand.ToString();
    }

    /// <summary>
    /// Text view of an operand of another kind: a number in invariant form, null as "".
    /// </summary>
    public class OptSConvExpr : OptSExprBase
    {
        public OptExprBase Operand;

        public OptSConvExpr(OptExprBase Operand) => this.Operand = Operand;

        internal override void Calc() => res = ObjToStr(Operand.GetRes());

        internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            Operand = f(Operand) as OptExprBase;
            return this;
        }

        public override IEnumerable<string> GetVarNames(string[] nn, string[] ns, string[] no) => Operand.GetVarNames(nn, ns, no);

        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
            => TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no) => TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));

        public override IOptExpr Openup() => TransformAllSubExprs(a => a.Openup());

        public override IOptExpr Optimize()
        {
            TransformAllSubExprs(a => a.Optimize().Openup().Optimize());
            // A text part is returned in place of this node, and a literal folds now, so 3 becomes
            // the literal "3".
            if (Operand is OptSExprBase s) return s;
            return Operand is IOptLiteralExpr ? new OptSLiteralExpr(ObjToStr(Operand.GetRes())) : this;
        }

        public override IEnumerable<Action> GetCalc() => Operand.GetCalc().Append(Calc);

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)6);
            bw.Write((byte)2);
            Operand.Save(bw);
        }

        public override string ToString() => Operand.ToString();
    }
}
