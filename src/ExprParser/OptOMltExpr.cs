/*
 * Represents a product-and-quotient node with two operand lists: Positive factors are multiplied
 * and Negative ones divide. Optimize first optimizes each operand through TransformAllSubExprs,
 * flattens nested products and drops literal 1s. It then hands the node to a string-times-number
 * or number-only product type, keeps it as is, or folds its literals into one coefficient. GetCalc
 * yields the operands' calculation steps before this node's Calc, which reads each operand's
 * GetRes. Calc stores either a double or a repeated string in res. Save and the BinaryReader
 * constructor share one layout of counts followed by operands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Numerics;

namespace ExprParser
{
    /// <summary>
    /// Представляет выражение умножения и/или деления, операнды которого упорядочены произвольным образом. Может содержать строки. При этом строки не могут различаться, а также у них может быть только положительная степень/кратность.
    /// </summary>
    public sealed class OptOMltExpr : OptOExprBase, IOptMltExpr
    {
        /// <summary>
        /// Factors of the product; Calc multiplies their results, and at most one of them may yield
        /// a string.
        /// </summary>
        public List<OptExprBase> Positive;
        /// <summary>
        /// Divisors; Calc divides by each result, and a string result here makes the string branch
        /// of Calc throw.
        /// </summary>
        public List<OptExprBase> Negative;

        /// <summary>
        /// Предвыделение памяти
        /// </summary>
        public void InitLists()
        {
            Positive = new List<OptExprBase>();
            Negative = new List<OptExprBase>();
        }

        /// <summary>
        /// Takes one of two paths, depending on whether any operand result is a string, and leaves
        /// the outcome in res. Each operand's own Calc must therefore have run first, which is the
        /// order GetCalc yields.
        /// </summary>
        internal void Calc()
        {
            bool bw = false;
            if (Positive.Concat(Negative).Any(a => a.GetRes() is string))
            {
                double resd = 1;//если мы здесь, то значит что-то уже умножается на строку, то есть resd не равен 0
                string str = null;
                //нам здесь совсем не нужно оптимизировать коэффициенты, их итак объединит Optimize.
                //как только попадается строка, будем ее пытаться умножить, в случае неудачи выдадим исключение.
                for (int i = 0; i <= Positive.Count - 1; i++)
                {
                    // A second string among the factors throws, and a null factor ends the whole
                    // calculation at once with an empty string.
                    var o = Positive[i].GetRes();
                    if (o is string)
                        if (str == null)
                            str = o as string;
                        else
                            throw new CannotMltALotStringsException(this, Positive.Select(a => a.GetRes()).Where(a => a is string));
                    else if (o == null)
                    {
                        res = "";
                        return;
                    }
                    else
                        resd *= (double)o;
                }
                for (int i = 0; i <= Negative.Count - 1; i++)
                {
                    var o = Negative[i].GetRes();
                    if (o is string)
                        throw new CannotDivStringExprException(this, null, null);
                    // Divisor results go through ObjToNumUnsafe, while factor results are unboxed
                    // straight to double.
                    resd /= ObjToNumUnsafe(o);
                }
                if (double.IsNaN(resd) || bw || double.IsInfinity(resd))
                    throw new CannotConvertToIntException(this, resd);
                // Adding 0.5 and truncating toward zero into a BigInteger rounds the multiplier:
                // 2.6 becomes 3.1 and then 3, while -1.2 becomes -0.7 and then 0, giving an empty
                // string. Only -1.5 or less makes mult negative.
                var mult = new BigInteger(resd + 0.5);
                if (mult < 0)
                    throw new CanNotMltNegStringException(this, mult);
                // reslen is the final length in characters, so "ab" times 3 gives 6; it is checked
                // against int.MaxValue before the StringBuilder is sized to it.
                var reslen = mult * str.Length;
                if (reslen >= int.MaxValue)
                    throw new TooBigStringException(this, reslen);
                var sb = new StringBuilder(((int)reslen));

                // Looping min(mult, reslen) times appends "ab" three times to give "ababab". For
                // an empty str, reslen is 0, so the loop is skipped however large mult is.
                for (int i = 1, n = (int)BigInteger.Min(mult, reslen); i <= n; i++)
                    sb.Append(str);
                res = sb.ToString();
                return;
            }

            {
                //если здесь, то либо чистое число, либо вообще пусто. никаких преобразований типа строки нам не нужно делать.
                double resd = 1;
                // Null results count as 0 here: a null factor multiplies by 0.0 and a null divisor
                // divides by 0.0. This yields infinity or NaN instead of an exception, so 5/null
                // is positive infinity. With no operands at all, res stays 1.
                for (int i = 0; i <= Positive.Count - 1; i++)
                {
                    var o = Positive[i].GetRes();
                    if (o == null)
                        resd *= 0.0;
                    else
                        resd *= (double)o;
                }
                for (int i = 0; i <= Negative.Count - 1; i++)
                {
                    var o = Negative[i].GetRes();
                    if (o == null)
                        resd /= 0.0;
                    else
                        resd /= (double)o;
                }
                res = resd;
            }
        }

        /// <summary>
        /// Applies f to every operand of both lists and builds a new node only when some result is
        /// a different reference. Otherwise it returns this same node, so callers may get the
        /// original back. If f returns anything that is not an OptExprBase, an ArgumentException is
        /// thrown.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            bool need_copy = false;
            OptExprBase convert(OptExprBase a)
            {
                if (!(f(a) is OptExprBase res))
                    throw new ArgumentException();
                if (a != res)
                    need_copy = true;
                return res;
            }

            var newPositive = Positive.ConvertAll(convert);
            var newNegative = Negative.ConvertAll(convert);
            if (need_copy)
                return new OptOMltExpr { Positive = newPositive, Negative = newNegative };
            else
                return this;
        }

        /// <summary>
        /// Конструктор, с указанием начального состояния
        /// </summary>
        /// <param name="Positive">Положительные операнды, произведение которых нужно вычислить</param>
        /// <param name="Negative">Отрицательные операнды, произведение которых нужно вычислить</param>
        public OptOMltExpr(List<OptExprBase> Positive, List<OptExprBase> Negative)
        {
            // The fresh lists from InitLists are replaced at once, so the node keeps and shares
            // the caller's own list instances.
            InitLists();
            this.Positive = Positive;
            this.Negative = Negative;
        }

        /// <summary>
        /// Copies each operand with its own Copy into new lists, so the copy shares no list or
        /// operand with this node.
        /// </summary>
        public override OptExprBase Copy()
        {
            return new OptOMltExpr(Positive.ConvertAll(a => a.Copy()), Negative.ConvertAll(a => a.Copy()));
        }

        public bool AnyNegative() => Negative.Any();

        /// <summary>
        /// GetPositive and GetNegative hand out the live lists, not snapshots; Optimize reads them
        /// from nested products while flattening.
        /// </summary>
        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive;
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative;
        }



        /// <summary>
        /// Оптимизирует выражение, преобразуя его к нормализованному виду
        /// </summary>
        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            IOptExpr result;
            IOptExpr Optimize(IOptExpr a) => a.Optimize(nvn, svn, ovn);

            // Every operand is optimized first. When none of them changes, optimized is this very
            // node, and the RemoveAll calls below then edit this node's own lists.
            var optimized = TransformAllSubExprs(Optimize) as OptOMltExpr;

            OptOMltExpr flat;
            if (optimized.Positive.Concat(optimized.Negative).Any(a => a is IOptMltExpr))//"сгладим" a,b,c*d*k,e => a*b*c*d*k*e
            {
                flat = new OptOMltExpr();
                // Only direct children that are products are unpacked; since they were optimized
                // above, they are expected to be flat already.
                foreach (var item in optimized.Positive)
                {
                    bool flag = false;
                    if (item is IOptMltExpr mlt)
                    {
                        flag = true;
                        flat.Positive.AddRange(mlt.GetPositive()); flat.Negative.AddRange(mlt.GetNegative());
                    }

                    if (!flag)
                        flat.Positive.Add(item);
                }
                foreach (var item in optimized.Negative)
                {
                    bool flag = false;
                    if (item is IOptMltExpr mlt)
                    {
                        flag = true;
                        // A nested product among the divisors swaps sides. For a/(b/c), b goes
                        // into Negative and c into Positive, giving a*c/b.
                        flat.Negative.AddRange(mlt.GetPositive()); flat.Positive.AddRange(mlt.GetNegative());
                    }

                    if (!flag)
                        flat.Negative.Add(item);
                }
            }
            else
                flat = optimized;
            //удалим всё, что не умножается и не делится ни на что, то есть дельта-1, 1 про состоянии это ни тождественно 1.
            flat.Positive.RemoveAll(a => a is OptNLiteralExpr && (a.GetRes() as double?) == 1);
            flat.Negative.RemoveAll(a => a is OptNLiteralExpr && (a.GetRes() as double?) == 1);
            //теперь посмотрим, что будет представлять умножение длинной в 1.
            if (flat.Positive.Count == 1 && flat.Negative.Count == 0)
                result = flat.Positive[0];
            else
            {
                //а теперь собственно сама оптимизация, она зависит от количества строк внутри.
                var concat = flat.Positive.Concat(flat.Negative);
                // Operands of type OptSExprBase count as strings, and more than one of them
                // throws. If a single positive operand remains with no divisors, it was already
                // returned directly, so x*1 becomes just x.
                int count = concat.Count(a => a is OptSExprBase);
                if (count > 1)
                    throw new CannotMltALotStringsException(this, concat.Where(a => a is OptSExprBase));
                else if (count == 1)
                {
                    // S*N/N*N = S*N - тут уже не обязательно складывать - оно, вроде, и так сложится при оптимизации.
                    OptSNMltExpr strMlt = new OptSNMltExpr();
                    // The single string becomes the Base of an OptSNMltExpr. Every other operand,
                    // divisors included, goes through AsDefinitelyNumExpr into one OptNNMltExpr
                    // used as its multiplier, and the result is optimized once more.
                    OptNNMltExpr numMlt = new OptNNMltExpr();
                    foreach (var item in flat.Positive)
                    {
                        bool flag = false;
                        if (item is OptSExprBase str)
                        {
                            flag = true;
                            strMlt.Base = str;
                        }

                        if (!flag)
                            numMlt.Positive.Add(AsDefinitelyNumExpr(item, null));
                    }
                    numMlt.Negative.AddRange(flat.Negative.Select(a => AsDefinitelyNumExpr(a, null)));
                    strMlt.Positive = numMlt;
                    result = strMlt.Optimize(nvn, svn, ovn);
                }
                else if (concat.All(a => a is OptNExprBase || a is OptNullLiteralExpr))
                {
                    // Reached also when both lists are empty, since All on an empty sequence is
                    // true; then 1*1 becomes an empty OptNNMltExpr.
                    var numMlt = new OptNNMltExpr();
                    numMlt.Positive = flat.Positive.ConvertAll(a => AsDefinitelyNumExpr(a, null));
                    numMlt.Negative = flat.Negative.ConvertAll(a => AsDefinitelyNumExpr(a, null));
                    result = numMlt.Optimize(nvn, svn, ovn);
                }
                else if (concat.Count(a => a is IOptLiteralExpr) <= 1)
                {
                    // With mixed operand kinds and at most one literal there is nothing to fold,
                    // so the flattened node is returned unchanged.
                    result = flat;//так и сиим.
                }
                else
                {
                    // Literal factors and divisors are folded into one coefficient, coef, and null
                    // literals count as 0. For example, 2*x*3/4 becomes x*1.5.
                    OptOMltExpr folded = new OptOMltExpr();
                    // A null literal factor multiplies coef by 0, and a null literal divisor
                    // divides it by 0, giving infinity or NaN.
                    double coef = 1;
                    foreach (var item in flat.Positive)
                    {
                        bool flag = false;
                        if (item is OptNLiteralExpr lit)
                        {
                            flag = true;
                            coef *= lit.res;
                        }

                        if (!flag)
                        {
                            if (item is OptNullLiteralExpr)
                                coef *= 0;
                            else
                                folded.Positive.Add(item);
                        }
                    }
                    foreach (var item in flat.Negative)
                    {
                        bool flag = false;
                        if (item is OptNLiteralExpr lit)
                        {
                            flag = true;
                            coef /= lit.res;
                        }

                        if (!flag)
                        {
                            if (item is OptNullLiteralExpr)
                                coef /= 0;
                            else
                                folded.Negative.Add(item);
                        }
                    }


                    // When the literals cancel to exactly 1, as in 2*x/2, no coefficient is added.
                    // The result is then a product holding only x, not x itself.
                    if (coef != 1)//а тут уже не обязательно.
                        folded.Positive.Add(new OptNLiteralExpr(coef));//вернем его назад, но уже оптимизированным.
                    result = folded;
                }
            }
            return result;
        }

        protected internal bool IsStringResult(OptExprBase a) => a.GetRes() is string;
        protected internal object GetResult(OptExprBase a) => a.GetRes();
        protected internal bool IsStringValue(object a) => a is string;

        /// <summary>
        /// Рекурсивно "подрезает" внутренние списки
        /// </summary>
        public override void ClampLists()
        {
            // Setting Capacity to Count trims spare list space, and each operand then trims its
            // own lists recursively.
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var item in Positive)
                item.ClampLists();
            foreach (var item in Negative)
                item.ClampLists();
        }

        /// <summary>
        /// Рекурсивно сравнивает два выражения на абсолютное(до единой нормы формы) равенство
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
#region Same type
            // Equality is positional: both lists must match in length and operand by operand in
            // the same order, so a*b and b*a are not the same.
            var other = oe as OptOMltExpr;
            if (other == null)
                return false;
#endregion
            if (other.Positive.Count != Positive.Count)
                return false;
            if (other.Negative.Count != Negative.Count)
                return false;

            return
            other.Positive.Zip(Positive, Tuple.Create).All(a => a.Item1.IsSame(a.Item2)) &&
            other.Negative.Zip(Negative, Tuple.Create).All(a => a.Item1.IsSame(a.Item2));
        }

        public override IEnumerable<Action> GetCalc()
        {
            // Returning a local iterator means no operand is visited until the sequence is
            // enumerated. Each enumeration walks the lists as they stand at that moment.
            return CalcImpl();
            IEnumerable<Action> CalcImpl()
            {
                // Every operand contributes its full subtree. This node's Calc is always yielded
                // last, after every operand it reads.
                foreach (var item in Positive)
                    foreach (var item2 in item.GetCalc())
                        yield return item2;
                foreach (var item in Negative)
                    foreach (var item2 in item.GetCalc())
                        yield return item2;
                yield return Calc;
            }
        }



        public override void Save(BinaryWriter bw)
        {
            // Layout: a type tag byte, a second byte with value 4, the Positive count as an Int32
            // followed by each operand, then the Negative count and its operands.
            bw.Write((byte)OptExprsTypes.ExprMlt);
            bw.Write((byte)4);
            bw.Write(Positive.Count);
            foreach (var item in Positive)
                item.Save(bw);
            bw.Write(Negative.Count);
            foreach (var item in Negative)
                item.Save(bw);
        }

        /// <summary>
        /// Reads counts and operands in the same order Save writes them, starting after its two
        /// leading bytes. Each operand is loaded with OptExprBase.Load against the given value
        /// arrays, and a count of 0 leaves that list empty.
        /// </summary>
        public OptOMltExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitLists();
            int count = br.ReadInt32();
            for (int i = 1; i <= count; i++)
            {
                Positive.Add(OptExprBase.Load(br, nv, sv, ov));
            }
            count = br.ReadInt32();
            for (int i = 1; i <= count; i++)
            {
                Negative.Add(OptExprBase.Load(br, nv, sv, ov));
            }
        }


        /// <summary>
        /// Renders (a*b/c/d), with each divisor after its own slash. An empty Positive list prints
        /// 1, so a lone divisor x gives (1/x) and a node with no operands gives (1).
        /// </summary>
        public override String ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append("(");
            if (Positive.Count != 0)
            {
                sb.Append(Positive[0].ToString(nvn, svn, ovn));
                for (int i = 1; i <= Positive.Count - 1; i++)
                {
                    sb.Append("*");
                    sb.Append(Positive[i].ToString(nvn, svn, ovn));
                }
            }
            else
                sb.Append("1");
            for (int i = 0; i <= Negative.Count - 1; i++)
            {
                sb.Append("/");
                sb.Append(Negative[i].ToString(nvn, svn, ovn));
            }
            sb.Append(")");
            return sb.ToString();
        }


        /// <summary>
        /// Защищенный конструктор выполняющий неинициализирующие действия(например, предвыделение памяти для полей)
        /// </summary>
        protected internal OptOMltExpr()
        {
            InitLists();
        }
        public void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }
    }
}
