using PABCSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExprParser_implementation______
{
    /// <summary>
    /// Turns a parsed expression tree into optimized nodes and collects the variable names it
    /// finds.
    /// </summary>
    public sealed class OptConverter
    {
        /// <summary>
        /// Shared by all instances: maps a lower-case function name to the factory that builds its
        /// node.
        /// </summary>
        internal static Dictionary<string, Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>> FuncTypes =
        new Dictionary<string, Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>>();

        /// <summary>
        /// Names of every variable met during conversion; they become the object variable slots of
        /// the wrapper.
        /// </summary>
        internal HashSet<string> var_names;

        public void Initialize()
        {
            var_names = new HashSet<string>();
        }

        /// <summary>
        /// Registers the built-in functions; Add throws on a duplicate key, so each name may be
        /// listed only once.
        /// </summary>
        static
        OptConverter()
        {
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff =
            CreateLength;
            FuncTypes.Add("length", ff);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff2 =
            CreateNum;
            FuncTypes.Add("num", ff2);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff3 =
            CreateKeyCode;
            FuncTypes.Add("keycode", ff3);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff4 =
            CreateDeflyNum;
            FuncTypes.Add("deflynum", ff4);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff5 =
            CreateFloor;
            FuncTypes.Add("floor", ff5);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff6 =
            CreateRound;
            FuncTypes.Add("round", ff6);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff7 =
            CreateCeil;
            FuncTypes.Add("ceil", ff7);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff8 =
            CreateStr;
            FuncTypes.Add("str", ff8);
            Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr> ff9 =
            CreateCutStr;
            FuncTypes.Add("cutstr", ff9);
        }

        internal ExprParser.OptNLiteralExpr GetOptLiteralExpr(ExprParser.NLiteralExpr e)
        {
            return new ExprParser.OptNLiteralExpr(e.val);
        }

        internal ExprParser.OptSLiteralExpr GetOptLiteralExpr(ExprParser.SLiteralExpr e)
        {
            return new ExprParser.OptSLiteralExpr(e.val);
        }

        internal ExprParser.IOptPlusExpr GetOptPlusExpr(ExprParser.PlusExpr e)
        {
            return new ExprParser.OptOPlusExpr()
            {
                Positive = e.Positive.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
                Negative = e.Negative.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
            };
        }

        internal ExprParser.IOptMltExpr GetOptMltExpr(ExprParser.MltExpr e)
        {
            return new ExprParser.OptOMltExpr()
            {
                Positive = e.Positive.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
                Negative = e.Negative.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
            };
        }

        internal ExprParser.IOptPowExpr GetOptPowExpr(ExprParser.PowExpr e)
        {
            // Negative exponent terms are not supported and are rejected.
            if (e.Negative.Any())
                throw new ExprParser.UnexpectedNegativePow(e);
            return new ExprParser.OptNPowExpr()
            {
                Positive = e.Positive.ConvertAll<ExprParser.OptNExprBase>((ExprParser.Expr a) => ExprParser.OptExprBase.AsDefinitelyNumExpr(this.GetOptExpr(a) as ExprParser.OptExprBase, () => { throw new ExprParser.CannotPowStringException(null); })),
            };
        }

        internal ExprParser.IOptFuncExpr GetOptFuncExpr(ExprParser.FuncExpr e)
        {
            // Function names are matched case-insensitively because the keys are stored in lower
            // case.
            string str = e.name.ToLower();
            if (FuncTypes.ContainsKey(str))
            {
                // Arguments are converted before the factory runs, so the node's own parameter
                // check sees optimized arguments.
                return FuncTypes[str](PABCSystem_implementation______.PABCSystem_implementation______.ConvertAll(e.par, (ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase));
            }
            else
                throw new ExprParser.UnknownFunctionNameException(e, e.name);
        }

        internal ExprParser.IOptExpr GetOptVarExpr(ExprParser.VarExpr e)
        {
            {
                var _do_this = this;
                // The reserved names null, nan and inf become literals and are never recorded as
                // variables.
                if (e.name.ToLower() == "null")
                    return new ExprParser.OptNullLiteralExpr();
                else if (e.name.ToLower() == "nan")
                    return new ExprParser.OptNLiteralExpr(double.NaN);
                else if (e.name.ToLower() == "inf")
                    return new ExprParser.OptNLiteralExpr(double.PositiveInfinity);
                var v = new ExprParser.UnOptVarExpr(e.name);
                ExprParser.IOptExpr r = v;
                if (e.name.Contains("["))
                {
                    // Indexing must start after the first character and its closing bracket must
                    // be the last character of the name.
                    var lsi = ExprParser_implementation______.FindNext(e.name, 1, '[');                                  // \
                    var rsi = ExprParser_implementation______.FindNext(e.name, lsi + 1, ']');                            // - Разбор индексации
                    if (!(rsi == e.name.Length)) throw new ExprParser.InvalidVarException(e.name, "Invalid use of indexing");       // /
                    var argrs = e.name.Substring(lsi, rsi - lsi - 1);
                    // Only the "a..b" range form is handled; other bracket content leaves the full
                    // name as the variable.
                    if (argrs.Contains(".."))
                    {
                        var tns = ExprParser_implementation______.SmartSplit(argrs, "..", -1);          // \
                        if (!(tns.Length == 2)) throw new ExprParser.InvalidVarException(e.name, "Invalid use of string cuting"); // - Разбор обрезки строки
                        // The bracket part is removed so the variable is recorded under its bare
                        // name.
                        v.name = v.name.Remove(lsi - 1);                                                // /
                        // "s[1..3]" becomes CutStr(s, 1, 3), with each bound parsed as an
                        // expression of its own.
                        r =
                        new OptFunc_CutStr(new ExprParser.OptExprBase[]
                            {
                            v,
                            _do_this.GetOptExpr(ExprParser.Expr.FromString(tns[0])) as ExprParser.OptExprBase,
                            _do_this.GetOptExpr(ExprParser.Expr.FromString(tns[1])) as ExprParser.OptExprBase,
                            }
                        );
                    }
                }
                // Checked after the bracket part is removed, so a name such as "[1..2]" is
                // rejected as well.
                if (v.name.Length == 0)
                    throw new ExprParser.InvalidVarException(e.name, "Var name can't be empty");
                // Records the name once, even when the formula uses it several times.
                PABCSystem_implementation______.PABCSystem_implementation______.atv(ref var_names, v.name);
                return r;
            }
        }

        internal ExprParser.IOptExpr GetOptExpr(ExprParser.Expr e)
        {
            {
                var _do_this = this;
                // The branch order matters only if these types overlap; an unknown node type, or
                // null, raises an error.
                if (e is ExprParser.NLiteralExpr e0_)
                    return _do_this.GetOptLiteralExpr(e0_);
                else if (e is ExprParser.SLiteralExpr e1_)
                    return _do_this.GetOptLiteralExpr(e1_);
                else if (e is ExprParser.PlusExpr e2_)
                    return _do_this.GetOptPlusExpr(e2_);
                else if (e is ExprParser.MltExpr e3_)
                    return _do_this.GetOptMltExpr(e3_);
                else if (e is ExprParser.PowExpr e4_)
                    return _do_this.GetOptPowExpr(e4_);
                else if (e is ExprParser.FuncExpr e5_)
                    return _do_this.GetOptFuncExpr(e5_);
                else if (e is ExprParser.VarExpr e6_)
                    return _do_this.GetOptVarExpr(e6_);
                else
                    throw new ExprParser.UnexpectedExprTypeException(e, e?.GetType());
            }
        }

        /// <summary>
        /// Builds the evaluable wrapper: converts the tree, applies the optional conversion, then
        /// binds variables to slots.
        /// </summary>
        internal ExprParser.OptExprWrapper GetOptExprWrapper(ExprParser.Expr e, Func<ExprParser.OptExprBase, ExprParser.OptExprBase> conv)
        {
            {
                var _do_this = this;
                var oee = _do_this.GetOptExpr(e);
                if (conv != null)
                    oee = conv((oee as ExprParser.OptExprBase));
                // Numeric and text slots stay empty; every variable is bound as an object slot.
                var n_vars_names =
                    new string[0]
                    {
                    };
                var s_vars_names =
                    new string[0]
                    {
                    };
                // The names array and the values array are built from the same set, so index i of
                // each refers to the same variable.
                var o_vars_names = var_names.ToArray();
                var n_vars = new double[0]
                {
                };
                var s_vars =
                    new string[0]
                    {
                    };
                // Every object slot starts as null until the caller assigns values.
                var o_vars = PABCSystem.PABCSystem.ArrFill(var_names.Count, (object)null);
                // Binding must run after conversion and the optional conversion, so that every
                // name collected is already known.
                oee = oee.FixVarExprs(n_vars, s_vars, o_vars, n_vars_names, s_vars_names, o_vars_names);
                ExprParser.OptExprWrapper r;
                // The wrapper kind follows the static result type of the final node: number, text,
                // or else object.
                if (oee is ExprParser.OptNExprBase)
                    r = new ExprParser.OptNExprWrapper(oee as ExprParser.OptNExprBase);
                else if (oee is ExprParser.OptSExprBase)
                    r = new ExprParser.OptSExprWrapper(oee as ExprParser.OptSExprBase);
                else
                    r = new ExprParser.OptOExprWrapper(oee as ExprParser.OptOExprBase);
                // The node and its wrapper refer to each other.
                oee.SetWrapper(r);
                r.n_vars = n_vars;
                r.s_vars = s_vars;
                r.o_vars = o_vars;
                r.n_vars_names = n_vars_names;
                r.s_vars_names = s_vars_names;
                r.o_vars_names = o_vars_names;
                return r;
            }
        }

        public OptConverter()
        {
            Initialize();
        }
        
        /// <summary>
        /// Replacing the map affects every converter, since the field is static.
        /// </summary>
        public static Dictionary<string, Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>> FuncTypeMap
        {
            get
            {
                return FuncTypes;
            }
            set
            {
                FuncTypes = value;
            }
        }
        
        public static ExprParser.IOptFuncExpr CreateLength(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_Length(a);
        }
        
        public static ExprParser.IOptFuncExpr CreateNum(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_Num(a);
        }
        
        public static ExprParser.IOptFuncExpr CreateKeyCode(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_KeyCode(a);
        }
        
        public static ExprParser.IOptFuncExpr CreateDeflyNum(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_DeflyNum(a, (ActionDelegate)null);
        }
        
        public static ExprParser.IOptFuncExpr CreateFloor(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_Floor(a);
        }
        
        public static ExprParser.IOptFuncExpr CreateRound(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_Round(a);
        }
        
        public static ExprParser.IOptFuncExpr CreateCeil(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_Ceil(a);
        }
        
        public static ExprParser.IOptFuncExpr CreateStr(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_Str(a);
        }
        
        public static ExprParser.IOptFuncExpr CreateCutStr(ExprParser.OptExprBase[] a)
        {
            return new OptFunc_CutStr(a);
        }
        
        public static Dictionary<string, Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>> FuncTypesView
        {
            get
            {
                return FuncTypes;
            }
            set
            {
                FuncTypes = value;
            }
        }
    }
}
