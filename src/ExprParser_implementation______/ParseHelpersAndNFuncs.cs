/*
 * Holds parsing helpers and several one-argument numeric functions of the optimized expression
 * tree. ExprCoord records an operator with the start and end index of a term. CoordCollector
 * closes one such span per AddCoord call while advancing a shared IndexCounter, and
 * SimpleExprBuilder turns a span of its text into an expression paired with its operator.
 * PatternMatcher compares one character of one string against another at an offset. Each function
 * class checks its arguments on construction, computes res in Calc from Args[0].GetRes(), supplies
 * its steps through an enumerator it owns, and saves itself as tag 5, a function code, then the
 * base data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExprParser;

namespace ExprParser_implementation______
{
    #region ExprCoord

    /// <summary>
    /// A term span: the operator that precedes it and the inclusive start and end indices of its
    /// text.
    /// </summary>
    public struct ExprCoord
    {
        public ArithOp Op;
        public int StartIndex;
        public int EndIndex;

        /// <summary>
        /// Does nothing; the fields keep their values.
        /// </summary>
        public void Reset()
        {
        }

        /// <summary>
        /// Two coordinates are equal only when operator, start and end all match.
        /// </summary>
        public static bool operator ==(ExprCoord a, ExprCoord b)
        {
            if (!(a.Op == b.Op)) return false;
            if (!(a.StartIndex == b.StartIndex)) return false;
            if (!(a.EndIndex == b.EndIndex)) return false;
            return true;
        }

        public static bool operator !=(ExprCoord a, ExprCoord b)
        {
            if (!(a.Op == b.Op)) return true;
            if (!(a.StartIndex == b.StartIndex)) return true;
            if (!(a.EndIndex == b.EndIndex)) return true;
            return false;
        }
    }

    #endregion ExprCoord

    #region LiteralSplitStr

    /// <summary>
    /// A pair of strings, where self is the string searched in and str is the string compared
    /// against it.
    /// </summary>
    public class StringPair
    {
        public string self;
        public string str;

        public void EnsureFields()
        {
            if (string.IsNullOrEmpty(self)) self = "";
            // Only the parameterless constructor relies on this; the other constructor overwrites
            // both fields right after.
            if (string.IsNullOrEmpty(str)) str = "";
        }

        public StringPair(string _self, string _str)
        {
            EnsureFields();
            self = _self; str = _str;
        }

        protected internal StringPair()
        {
            EnsureFields();
        }
    }

    public class PatternMatcher
    {
        public StringPair Pair;
        public int n;

        /// <summary>
        /// i is 1-based and str is aligned so that its first character falls at 1-based position n
        /// of self. For example, n = 3 and i = 1 compare self[2] with str[0]. An index past either
        /// string throws IndexOutOfRangeException.
        /// </summary>
        public bool MatchesAt(int i)
        {
            return Pair.self[n + i - 1 - 1] == Pair.str[i - 1];
        }

        public PatternMatcher()
        {
        }
    }

    #endregion LiteralSplitStr

    #region ExprParsingNewOpt

    #region Opt строки

    public class SimpleExprBuilder
    {
        public string text;

        public void EnsureText()
        {
            if (string.IsNullOrEmpty(text)) text = "";
        }

        public SimpleExprBuilder(string _text)
        {
            EnsureText();
            text = _text;
        }

        /// <summary>
        /// Parses the span of text given by coord and returns it with the span's operator.
        /// </summary>
        public Tuple<ArithOp, ExprParser.Expr> BuildTerm(ExprCoord coord)
        {
            // ExprCoord is a struct, so copy is an independent value and the caller's coordinate
            // is not touched.
            var copy = new ExprCoord(); copy.Reset(); copy = coord;
            return Tuple.Create(copy.Op, ExprParser_implementation______.GetSimpleExpr(text, copy));
        }

        protected internal SimpleExprBuilder()
        {
            EnsureText();
        }
    }

    #endregion Opt строки

    #region split

    /// <summary>
    /// A mutable int held by reference, so several collectors can advance the same position.
    /// </summary>
    public class IndexCounter
    {
        public int Value;

        public IndexCounter(int value)
        {
            Value = value;
        }

        protected internal IndexCounter()
        {
        }
    }

    /// <summary>
    /// Splits text into spans as operators are met. Counter and Coords must be assigned before
    /// AddCoord is called, because the constructor leaves them null.
    /// </summary>
    public class CoordCollector
    {
        public IndexCounter Counter;
        public List<ExprCoord> Coords;

        public ExprCoord curr;

        public void ResetCurrent()
        {
            curr.Reset();
        }

        /// <summary>
        /// Closes the current span just before the operator at Counter.Value, stores it, steps past
        /// the operator and opens a new span carrying op. For example, with the span starting at 0
        /// and Counter.Value 5, {0..4} is stored, the counter becomes 6 and the next span starts at
        /// 6 with op.
        /// </summary>
        public void AddCoord(ArithOp op)
        {
            curr.EndIndex = Counter.Value - 1;
            Coords.Add(curr);
            Counter.Value += 1;

            curr.StartIndex = Counter.Value;
            curr.Op = op;
        }

        public CoordCollector()
        {
            ResetCurrent();
        }
    }

    #endregion split

    #region Функции

    #region OptFunc_Length

    /// <summary>
    /// Length(s): the character count of a string argument.
    /// </summary>
    public sealed class OptFunc_Length : OptNFuncExpr
    {

        public override void CheckParams()
        {
            CheckParamsBase();
        }

        public override Type[] GetTps()
        {
            return new Type[] { typeof(string) };
        }

        public void Calc()
        {
            // Type checks happen at run time as well, since the argument may be an untyped node.
            var arg = Args[0].GetRes();

            if (arg is string)
                res = (arg as string).Length;
            else
                throw new InvalidFuncParamTypesException(this, name, 0, typeof(string), arg?.GetType());
        }

        /// <summary>
        /// Exposes the base-class GetCalc, which the override below hides.
        /// </summary>
        public IEnumerable<Action> GetBaseCalcLength()
        {
            return base.GetCalc();
        }

        public override IEnumerable<Action> GetCalc()
        {
            var sequence = new ExprActionEnumeratorF();
            sequence.Owner = this;
            return sequence;
        }

        public override void Save(BinaryWriter bw)
        {
            // Tag 5 marks a function node and code 1 selects Length. The base class then writes
            // the arguments.
            bw.Write((byte)5);
            bw.Write((byte)1);
            base.Save(bw);
        }

        public OptFunc_Length(BinaryReader br, double[] nvn, string[] svn, object[] ovn) : base(br, "Length", nvn, svn, ovn)
        {
        }

        public OptFunc_Length(OptExprBase[] par)
        {
            // Args and name are set before CheckParams so that any exception carries them.
            Args = par;
            name = "Length";
            CheckParams();
        }

        public override IOptFuncExpr GetNewInst(OptExprBase[] par)
        {
            return new OptFunc_Length(par);
        }

        protected internal OptFunc_Length()
        {
        }
    }

    #endregion OptFunc_Length

    #region OptFunc_Num

    /// <summary>
    /// Num(x): converts a number, null or numeric string to a double. It checks only the argument
    /// count, so any argument type is accepted.
    /// </summary>
    public sealed class OptFunc_Num : OptNFuncExpr
    {

        public override void CheckParams()
        {
            if (Args.Length != 1)
                throw new InvalidFuncParamCountException(this, name, 1, Args.Length);
        }

        public override Type[] GetTps()
        {
            return new Type[] { typeof(object) };
        }

        public void Calc()
        {
            var arg = Args[0].GetRes();

            if (arg is double)
                res = (double)arg;
            else if (arg == null)
                res = 0;
            else
            {
                double value;
                // Parses with the invariant culture and NumberStyles.Float, so "1.5e3" gives 1500
                // while "1,5" fails. A non-string argument gives null from the cast, so parsing
                // fails and the call throws.
                if (double.TryParse(arg as string, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    res = value;
                else
                    throw new InvalidFuncParamTypesException(this, name, 0, typeof(double), arg?.GetType());
            }
        }

        public IEnumerable<Action> GetBaseCalcNum()
        {
            return base.GetCalc();
        }

        public override IEnumerable<Action> GetCalc()
        {
            var sequence = new ExprActionEnumeratorE();
            sequence.Owner = this;
            return sequence;
        }

        /// <summary>
        /// Optimizes the argument first and builds a new node only if the argument changed. A
        /// numeric argument is returned directly, because Num leaves it unchanged. A literal
        /// argument is folded at once by running Calc.
        /// </summary>
        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            var optArg = Args[0].Optimize(nvn, svn, ovn) as OptExprBase;
            var opt_self = optArg != Args[0] ?
                new OptFunc_Num(new OptExprBase[] { optArg }) :
                this;

            if (opt_self.Args[0] is OptNExprBase)
                return opt_self.Args[0];
            else if (opt_self.Args[0] is IOptLiteralExpr)
            {
                opt_self.Calc();
                return new OptNLiteralExpr(opt_self.res);
            }
            else
                return opt_self;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)2);
            base.Save(bw);
        }

        public OptFunc_Num(BinaryReader br, double[] nvn, string[] svn, object[] ovn) : base(br, "Num", nvn, svn, ovn)
        {
        }

        public OptFunc_Num(OptExprBase[] par)
        {
            Args = par;
            name = "Num";
            CheckParams();
        }

        public override IOptFuncExpr GetNewInst(OptExprBase[] par)
        {
            return new OptFunc_Num(par);
        }

        protected internal OptFunc_Num()
        {
        }
    }

    #endregion OptFunc_Num

    #region OptFunc_KeyCode

    /// <summary>
    /// KeyCode(s): the numeric code that KCDData.GetKeyCode gives for a string.
    /// </summary>
    public sealed class OptFunc_KeyCode : OptNFuncExpr
    {

        public override void CheckParams()
        {
            CheckParamsBase();
        }

        public override Type[] GetTps()
        {
            return new Type[] { typeof(string) };
        }

        public void Calc()
        {
            var arg = Args[0].GetRes();

            var str = arg as string;
            if (str != null)
                res = (uint)KCDData.KCDData.GetKeyCode(str);
            else
                throw new InvalidFuncParamTypesException(this, name, 0, typeof(string), arg?.GetType());
        }

        public IEnumerable<Action> GetBaseCalcKeyCode()
        {
            return base.GetCalc();
        }

        public override IEnumerable<Action> GetCalc()
        {
            var sequence = new ExprActionEnumeratorD();
            sequence.Owner = this;
            return sequence;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)3);
            base.Save(bw);
        }

        public OptFunc_KeyCode(BinaryReader br, double[] nvn, string[] svn, object[] ovn) : base(br, "KeyCode", nvn, svn, ovn)
        {
        }

        public OptFunc_KeyCode(OptExprBase[] par)
        {
            Args = par;
            name = "KeyCode";
            CheckParams();
        }

        public override IOptFuncExpr GetNewInst(OptExprBase[] par)
        {
            return new OptFunc_KeyCode(par);
        }

        protected internal OptFunc_KeyCode()
        {
        }
    }

    #endregion OptFunc_KeyCode

    #region OptFunc_DeflyNum

    /// <summary>
    /// DeflyNum(x): requires a numeric value and calls OnNotNumber when the argument is a string.
    /// By default OnNotNumber is DefaultIfNot, which throws.
    /// </summary>
    public sealed class OptFunc_DeflyNum : OptNFuncExpr
    {
        internal Action OnNotNumber;

        public override void CheckParams()
        {
            if (Args.Length != 1)
                throw new InvalidFuncParamCountException(this, name, 1, Args.Length);
            // A string-typed argument is rejected while the tree is being built, not only at run
            // time.
            if (Args[0] is OptSExprBase)
                OnNotNumber.Invoke();
        }

        public override Type[] GetTps()
        {
            return new Type[] { typeof(double) };
        }

        public void Calc()
        {
            var arg = Args[0].GetRes();

            // If the handler returns without throwing, res keeps its previous value.
            if (arg is string)
                OnNotNumber.Invoke();
            else
                res = OptExprBase.ObjToNumUnsafe(arg);
        }

        internal void DefaultIfNot()
        {
            throw new ExpectedNumValueException(this);
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            var optArg = Args[0].Optimize(nvn, svn, ovn) as OptExprBase;
            // A rebuilt node keeps the same handler, wrapped again as an ActionDelegate.
            var opt_self = optArg != Args[0] ?
                new OptFunc_DeflyNum(new OptExprBase[] { optArg }, OnNotNumber != null ? new ActionDelegate(OnNotNumber.Invoke) : null) :
                this;

            CheckParams();
            // A numeric argument makes the function redundant, and a null literal folds to 0.
            if (opt_self.Args[0] is OptNExprBase)
                return opt_self.Args[0];
            else
            if (opt_self.Args[0] is OptNullLiteralExpr)
                return new OptNLiteralExpr(0);
            else
                return opt_self;
        }

        public IEnumerable<Action> GetBaseCalcDeflyNum()
        {
            return base.GetCalc();
        }

        public override IEnumerable<Action> GetCalc()
        {
            var sequence = new ExprActionEnumeratorC();
            sequence.Owner = this;
            return sequence;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)4);
            base.Save(bw);
        }

        public OptFunc_DeflyNum(BinaryReader br, double[] nvn, string[] svn, object[] ovn) : base(br, "DeflyNum", nvn, svn, ovn)
        {
            // Deserialized nodes always get the throwing default handler, because Save writes
            // none.
            OnNotNumber = DefaultIfNot;
        }

        public OptFunc_DeflyNum(OptExprBase[] par, ActionDelegate ifnot)
        {
            Args = par;
            name = "DeflyNum";
            // Falls back to DefaultIfNot when no handler is given, so OnNotNumber is set here
            // before CheckParams, which may invoke it.
            var handler = ifnot != null ? ifnot : new ActionDelegate(DefaultIfNot);
            OnNotNumber = handler != null ? new Action(handler.Invoke) : null;
            CheckParams();
        }

        public override IOptFuncExpr GetNewInst(OptExprBase[] par)
        {
            return new OptFunc_DeflyNum(par, OnNotNumber != null ? new ActionDelegate(OnNotNumber.Invoke) : null);
        }

        protected internal OptFunc_DeflyNum()
        {
        }
    }

    #endregion OptFunc_DeflyNum

    #region OptFunc_Floor

    /// <summary>
    /// Floor(x): rounds a double down, so -2.5 gives -3 and 2.5 gives 2.
    /// </summary>
    public sealed class OptFunc_Floor : OptNFuncExpr
    {

        public override void CheckParams()
        {
            CheckParamsBase();
        }

        public override Type[] GetTps()
        {
            return new Type[] { typeof(double) };
        }

        public void Calc()
        {
            var arg = Args[0].GetRes();

            if (arg is double)
                res = Math.Floor((double)arg);
            else
                throw new InvalidFuncParamTypesException(this, name, 0, typeof(double), arg?.GetType());
        }

        public IEnumerable<Action> GetBaseCalcFloor()
        {
            return base.GetCalc();
        }

        public override IEnumerable<Action> GetCalc()
        {
            var sequence = new ExprActionEnumeratorB();
            sequence.Owner = this;
            return sequence;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            // Function code 7 selects Floor.
            bw.Write((byte)7);
            base.Save(bw);
        }

        public OptFunc_Floor(BinaryReader br, double[] nvn, string[] svn, object[] ovn) : base(br, "Floor", nvn, svn, ovn)
        {
        }

        public OptFunc_Floor(OptExprBase[] par)
        {
            Args = par;
            name = "Floor";
            CheckParams();
        }

        public override IOptFuncExpr GetNewInst(OptExprBase[] par)
        {
            return new OptFunc_Floor(par);
        }

        protected internal OptFunc_Floor()
        {
        }
    }

    #endregion OptFunc_Floor

    #endregion Функции

    #endregion ExprParsingNewOpt
}
