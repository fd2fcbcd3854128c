/*
 * Turns a parsed Expr tree into unknown-kind nodes, then binds its variables to three value arrays
 * by kind and optimizes the tree. The name arrays and the value arrays run in parallel: a bound
 * variable node keeps a reference to one value array and an index into it. Calc writes the inputs
 * into those same arrays before running the steps. Save and Load keep the names in the order the
 * indexes expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExprParser
{
    /// <summary>
    /// An optimized expression with its variables: the names of each kind, and the value arrays
    /// that its variable nodes are bound to.
    /// </summary>
    public class OptExprWrapper
    {
        private IOptExpr main;
        private string[] NumNames = new string[0], StrNames = new string[0], ObjNames = new string[0];
        private double[] NumValues = new double[0];
        private string[] StrValues = new string[0];
        private object[] ObjValues = new object[0];

        public IOptExpr GetMain() => main;

        public static OptExprWrapper FromExpr(Expr expr, Func<OptExprBase, OptExprBase> conv)
        {
            var main = ToOptExpr(expr);
            return new OptExprWrapper { main = conv == null ? main : conv(main) };
        }

        /// <summary>
        /// Every operator node starts as its unknown-kind variant; a literal takes its kind from
        /// its value, and a missing value gives the null literal.
        /// </summary>
        private static OptExprBase ToOptExpr(Expr expr)
        {
            switch (expr.Kind)
            {
                case '+': return new OptOPlusExpr { Positive = expr.Positive.ConvertAll(ToOptExpr), Negative = expr.Negative.ConvertAll(ToOptExpr) };
                case '*': return new OptOMltExpr { Positive = expr.Positive.ConvertAll(ToOptExpr), Negative = expr.Negative.ConvertAll(ToOptExpr) };
                case '^': return new OptOPowExpr { Positive = expr.Positive.ConvertAll(ToOptExpr) };
                case 'v': return new OptOVarExpr((string)expr.Value);
                default:
                    if (expr.Value is double d) return new OptNLiteralExpr(d);
                    return expr.Value is string s ? new OptSLiteralExpr(s) : new OptNullLiteralExpr();
            }
        }

        /// <summary>
        /// Binds each variable as numeric if nvn names it, as text if svn does, else as of unknown
        /// kind, then optimizes the expression.
        /// </summary>
        public void Optimize(List<string> nvn, List<string> svn)
        {
            // Bindings from an earlier call are removed first, so every variable is bound again
            // from the new lists.
            main = main.UnFixVarExprs(NumNames, StrNames, ObjNames);
            var names = main.GetVarNames(NumNames, StrNames, ObjNames).Distinct().ToList();
            NumNames = names.Where(nvn.Contains).ToArray();
            // A name that appears in both lists is taken as numeric.
            StrNames = names.Where(a => !nvn.Contains(a) && svn.Contains(a)).ToArray();
            ObjNames = names.Except(NumNames).Except(StrNames).ToArray();
            // Fresh arrays are made before binding, so the new variable nodes point at arrays
            // sized to the new names.
            NewValues();
            main = main.FixVarExprs(NumValues, StrValues, ObjValues, NumNames, StrNames, ObjNames).Optimize().Openup();
        }

        /// <summary>
        /// Runs the steps with the variables' values; a name in neither dictionary is null.
        /// </summary>
        public object Calc(Dictionary<string, double> NumVars, Dictionary<string, string> StrVars)
        {
            // The arrays are filled in place, since the variable nodes hold references to them; a
            // missing number gives 0.
            for (var i = 0; i < NumNames.Length; i++)
                NumValues[i] = NumVars.GetValueOrDefault(NumNames[i]);
            for (var i = 0; i < StrNames.Length; i++)
                StrValues[i] = StrVars.GetValueOrDefault(StrNames[i]);
            // An unknown-kind variable takes the number if NumVars has its name, and otherwise the
            // text or null.
            for (var i = 0; i < ObjNames.Length; i++)
                ObjValues[i] = NumVars.TryGetValue(ObjNames[i], out var d) ? d : StrVars.GetValueOrDefault(ObjNames[i]);
            foreach (var step in main.GetCalc())
                step();
            return main.GetRes();
        }

        public void Save(BinaryWriter bw)
        {
            // Each list is written as its count followed by its names, in the order numeric, text,
            // then unknown kind.
            foreach (var names in new[] { NumNames, StrNames, ObjNames })
            {
                bw.Write(names.Length);
                foreach (var name in names)
                    bw.Write(name);
            }
            main.Save(bw);
        }

        public static OptExprWrapper Load(BinaryReader br)
        {
            var res = new OptExprWrapper();
            res.NumNames = ReadNames(br);
            res.StrNames = ReadNames(br);
            res.ObjNames = ReadNames(br);
            // The arrays must exist before the tree loads, because the variable nodes bind to them
            // while being read.
            res.NewValues();
            res.main = OptExprBase.Load(br, res.NumValues, res.StrValues, res.ObjValues);
            return res;
        }

        private void NewValues()
        {
            NumValues = new double[NumNames.Length];
            StrValues = new string[StrNames.Length];
            ObjValues = new object[ObjNames.Length];
        }

        private static string[] ReadNames(BinaryReader br) => Enumerable.Range(0, br.ReadInt32()).Select(i => br.ReadString()).ToArray();
    }
}
