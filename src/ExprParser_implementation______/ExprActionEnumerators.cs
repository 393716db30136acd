using System;
using System.Collections;
using System.Collections.Generic;

namespace ExprParser_implementation______
{
    /// <summary>
    /// Calc actions of a function node: its arguments' actions in order, then the node's own Calc.
    /// Nothing runs before the sequence is enumerated.
    /// </summary>
    public abstract class ExprActionEnumerator : IEnumerable<Action>
    {
        protected abstract IEnumerable<Action> GetArgsCalc();
        protected abstract Action GetOwnCalc();

        /// <summary>
        /// Each enumeration asks for the argument actions and the own action again, so Owner must
        /// be set before the sequence is enumerated, not when it is created.
        /// </summary>
        public IEnumerator<Action> GetEnumerator()
        {
            foreach (var a in GetArgsCalc())
                yield return a;
            yield return GetOwnCalc();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ExprActionEnumeratorB : ExprActionEnumerator
    {
        public OptFunc_Floor Owner;
        /// <summary>
        /// The base sequence is used because Owner.GetCalc returns a new enumerator of this kind,
        /// and enumerating that here would recurse without end.
        /// </summary>
        protected override IEnumerable<Action> GetArgsCalc() => Owner.GetBaseCalcFloor();
        protected override Action GetOwnCalc() => Owner.Calc;
    }

    public sealed class ExprActionEnumeratorC : ExprActionEnumerator
    {
        public OptFunc_DeflyNum Owner;
        protected override IEnumerable<Action> GetArgsCalc() => Owner.GetBaseCalcDeflyNum();
        protected override Action GetOwnCalc() => Owner.Calc;
    }

    public sealed class ExprActionEnumeratorD : ExprActionEnumerator
    {
        public OptFunc_KeyCode Owner;
        protected override IEnumerable<Action> GetArgsCalc() => Owner.GetBaseCalcKeyCode();
        protected override Action GetOwnCalc() => Owner.Calc;
    }

    public sealed class ExprActionEnumeratorE : ExprActionEnumerator
    {
        public OptFunc_Num Owner;
        protected override IEnumerable<Action> GetArgsCalc() => Owner.GetBaseCalcNum();
        protected override Action GetOwnCalc() => Owner.Calc;
    }

    public sealed class ExprActionEnumeratorF : ExprActionEnumerator
    {
        public OptFunc_Length Owner;
        protected override IEnumerable<Action> GetArgsCalc() => Owner.GetBaseCalcLength();
        protected override Action GetOwnCalc() => Owner.Calc;
    }
}
