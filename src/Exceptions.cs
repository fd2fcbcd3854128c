/*
 * Exception types thrown when an expression asks text to take part in an operation it cannot do,
 * or asks for a repeat count that cannot be used. Each constructor only builds the message,
 * showing the expression through its ToString text.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ExprParser
{
    public class CannotDivStringExprException : Exception
    {
        public CannotDivStringExprException(IOptExpr expr, IEnumerable<object> positive, IEnumerable<object> negative)
            : base($"Text cannot be divided: {expr}")
        {
        }
    }

    public class CannotMltALotStringsException : Exception
    {
        public CannotMltALotStringsException(IOptExpr expr, IEnumerable<object> strings)
            : base($"Text cannot be multiplied by text: {expr}")
        {
        }

        /// <summary>
        /// Names the two operands in the message rather than the whole expression.
        /// </summary>
        public CannotMltALotStringsException(IOptExpr expr, object first, object second)
            : base($"Text cannot be multiplied by text: {first} * {second}")
        {
        }
    }

    public class CannotConvertToIntException : Exception
    {
        /// <summary>
        /// The message shows the count as given, such as 2.5 for a count that is not whole.
        /// </summary>
        public CannotConvertToIntException(IOptExpr expr, double value)
            : base($"{value} is not a whole repeat count: {expr}")
        {
        }
    }

    public class CanNotMltNegStringException : Exception
    {
        /// <summary>
        /// count is the whole repeat count, shown as is in the message.
        /// </summary>
        public CanNotMltNegStringException(IOptExpr expr, BigInteger count)
            : base($"Text cannot be repeated {count} times: {expr}")
        {
        }
    }

    public class TooBigStringException : Exception
    {
        public TooBigStringException(IOptExpr expr, BigInteger length)
            : base($"Text of length {length} is too long: {expr}")
        {
        }
    }

    public class CannotSubStringExprException : Exception
    {
        public CannotSubStringExprException(IOptExpr expr, IEnumerable<object> negative)
            : base($"Text cannot be subtracted: {expr}")
        {
        }
    }

    public class CannotPowStringException : Exception
    {
        public CannotPowStringException(IOptExpr expr)
            : base($"Text cannot be raised to a power: {expr}")
        {
        }
    }
}
