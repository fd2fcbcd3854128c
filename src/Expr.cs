/*
 * Parses expression text by recursive descent: a sum is made of products, a product of power
 * chains, and a chain of atoms. Only the node made in FromString carries the text and position,
 * and every parse method advances that position through Take. Whitespace is never skipped, so "a +
 * b" throws at the first space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ExprParser
{
    /// <summary>
    /// A parsed expression, before optimization: a sum ('+'), a product ('*'), a power chain
    /// ('^'), a literal ('l') or a variable ('v').
    /// </summary>
    public class Expr
    {
        public char Kind;
        public object Value;
        public List<Expr> Positive = new List<Expr>();
        public List<Expr> Negative = new List<Expr>();

        private string text;
        private int pos;

        public static Expr FromString(string text)
        {
            var p = new Expr { text = text };
            var res = p.ParseSum();
            if (p.pos < text.Length)
                throw new FormatException($"Unexpected '{text[p.pos]}' in expression {text}");
            return res;
        }

        private bool Take(char c)
        {
            if (pos >= text.Length || text[pos] != c)
                return false;
            pos++;
            return true;
        }

        /// <summary>
        /// One list of terms keeps a single node: a-b+c has Positive a, c and Negative b. Only a
        /// sum may start with its inverse operator.
        /// </summary>
        private Expr ParseList(char kind, char inverse, Func<Expr> part)
        {
            var res = new Expr { Kind = kind };
            // A leading '-' makes the first term negative: -a+b gives Negative a and Positive b.
            var neg = kind == '+' && Take(inverse);
            do
                (neg ? res.Negative : res.Positive).Add(part());
            while ((neg = Take(inverse)) || Take(kind));
            return res.Positive.Count == 1 && res.Negative.Count == 0 ? res.Positive[0] : res;
        }

        private Expr ParseSum() => ParseList('+', '-', ParseProduct);

        private Expr ParseProduct() => ParseList('*', '/', ParsePower);

        private Expr ParsePower()
        {
            // A chain such as 2^3^2 stays one flat node with three Positive parts; this parser
            // sets no grouping among them.
            var res = new Expr { Kind = '^' };
            do
                res.Positive.Add(ParseAtom());
            while (Take('^'));
            return res.Positive.Count == 1 ? res.Positive[0] : res;
        }

        private Expr ParseAtom()
        {
            var start = pos;
            if (Take('-'))
                return new Expr { Kind = '+', Negative = { ParseAtom() } };
            if (Take('('))
            {
                var res = ParseSum();
                if (!Take(')'))
                    throw new FormatException($"Missing ')' in expression {text}");
                return res;
            }
            if (Take('"'))
            {
                var end = text.IndexOf('"', pos);
                if (end < 0)
                    throw new FormatException($"Missing '\"' in expression {text}");
                pos = end + 1;
                // start is the opening quote, so the value is the text between the quotes; there
                // is no escape, so a literal cannot hold a quote.
                return new Expr { Kind = 'l', Value = text.Substring(start + 1, end - start - 1) };
            }
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.'))
                pos++;
            var word = text.Substring(start, pos - start);
            if (word == "")
                throw new FormatException($"Missing operand at {start} in expression {text}");
            // A word starting with a digit or '.' is parsed as an invariant-culture number, so 1a
            // throws FormatException.
            if (char.IsDigit(word[0]) || word[0] == '.')
                return new Expr { Kind = 'l', Value = double.Parse(word, CultureInfo.InvariantCulture) };
            // The word null gives a literal with no value; any other word is a variable name.
            return word == "null" ? new Expr { Kind = 'l' } : new Expr { Kind = 'v', Value = word };
        }
    }
}
