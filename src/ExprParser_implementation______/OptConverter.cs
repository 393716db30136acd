/*
 * Turns a parsed Expr tree into the Opt* node tree and packages it for evaluation. GetOptExpr
 * dispatches on each node's runtime type, and the per-kind methods call back into it, so
 * conversion is depth-first and keeps operand order. Function calls are resolved through the
 * static FuncTypes table of factories filled in the static constructor. Variable references become
 * UnOptVarExpr nodes whose names are passed to atv together with var_names. GetOptExprWrapper is
 * the entry point: it converts the tree, optionally transforms it, binds every name in var_names
 * to an object slot through FixVarExprs, and wraps the result according to its kind. var_names
 * belongs to the instance and is only recreated by Initialize, which the constructor calls.
 */
using PABCSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExprParser_implementation______
{
    public sealed class OptConverter
    {
        /// <summary>
        /// Keys are matched against the call name after ToLower, so only lower-case keys can be
        /// reached. The table is static, so every converter and both public properties below share
        /// it, and Add throws on a duplicate key.
        /// </summary>
        internal static Dictionary<string, Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>> FuncTypes =
        new Dictionary<string, Func<ExprParser.OptExprBase[], ExprParser.IOptFuncExpr>>();

        /// <summary>
        /// Holds the variable names GetOptExprWrapper reads to size and name the object slots.
        /// </summary>
        internal HashSet<string> var_names;

        public void Initialize()
        {
            var_names = new HashSet<string>();
        }

        static
        OptConverter()
        {
            // Registers every built-in function; a name missing from this table makes
            // GetOptFuncExpr throw UnknownFunctionNameException.
            FuncTypes.Add("length", CreateLength);
            FuncTypes.Add("num", CreateNum);
            FuncTypes.Add("keycode", CreateKeyCode);
            FuncTypes.Add("deflynum", CreateDeflyNum);
            FuncTypes.Add("floor", CreateFloor);
            FuncTypes.Add("round", CreateRound);
            FuncTypes.Add("ceil", CreateCeil);
            FuncTypes.Add("str", CreateStr);
            FuncTypes.Add("cutstr", CreateCutStr);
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
            // Both operand lists are converted element by element in their original order. A
            // converted node that is not an OptExprBase becomes null through the as cast.
            return new ExprParser.OptOPlusExpr()
            {
                Positive = e.Positive.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
                Negative = e.Negative.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
            };
        }

        internal ExprParser.IOptMltExpr GetOptMltExpr(ExprParser.MltExpr e)
        {
            // Uses the same element-wise conversion of both lists as GetOptPlusExpr.
            return new ExprParser.OptOMltExpr()
            {
                Positive = e.Positive.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
                Negative = e.Negative.ConvertAll<ExprParser.OptExprBase>((ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase),
            };
        }

        internal ExprParser.IOptPowExpr GetOptPowExpr(ExprParser.PowExpr e)
        {
            // Any entry in Negative is rejected before any operand is converted.
            if (e.Negative.Any())
                throw new ExprParser.UnexpectedNegativePow(e);
            // Every operand must resolve to a numeric node; the lambda given to
            // AsDefinitelyNumExpr as the fallback throws CannotPowStringException.
            return new ExprParser.OptNPowExpr()
            {
                Positive = e.Positive.ConvertAll<ExprParser.OptNExprBase>((ExprParser.Expr a) => ExprParser.OptExprBase.AsDefinitelyNumExpr(this.GetOptExpr(a) as ExprParser.OptExprBase, () => { throw new ExprParser.CannotPowStringException(null); })),
            };
        }

        internal ExprParser.IOptFuncExpr GetOptFuncExpr(ExprParser.FuncExpr e)
        {
            // Lower-casing makes function names case-insensitive, so FLOOR(x) and Floor(x) both
            // reach the floor factory.
            string key = e.name.ToLower();
            if (FuncTypes.ContainsKey(key))
            {
                // Arguments are converted first, and the shown function constructors then run
                // CheckParams on them, so a wrong argument count or type surfaces here as an
                // exception.
                return FuncTypes[key](PABCSystem_implementation______.PABCSystem_implementation______.ConvertAll(e.par, (ExprParser.Expr a) => this.GetOptExpr(a) as ExprParser.OptExprBase));
            }
            else
                throw new ExprParser.UnknownFunctionNameException(e, e.name);
        }

        internal ExprParser.IOptExpr GetOptVarExpr(ExprParser.VarExpr e)
        {
            {
                // The special names null, nan and inf are matched case-insensitively and return
                // literals before any name is passed to atv.
                if (e.name.ToLower() == "null")
                    return new ExprParser.OptNullLiteralExpr();
                else if (e.name.ToLower() == "nan")
                    return new ExprParser.OptNLiteralExpr(double.NaN);
                else if (e.name.ToLower() == "inf")
                    return new ExprParser.OptNLiteralExpr(double.PositiveInfinity);
                var varExpr = new ExprParser.UnOptVarExpr(e.name);
                ExprParser.IOptExpr res = varExpr;
                // A bracket suffix becomes a cut only when its content contains '..'; otherwise
                // the whole text, brackets included, stays the variable name.
                if (e.name.Contains("["))
                {
                    var openBracket = ExprParser_implementation______.FindNext(e.name, 1, '[');                                  // \
                    var closeBracket = ExprParser_implementation______.FindNext(e.name, openBracket + 1, ']');                            // - Разбор индексации
                    if (!(closeBracket == e.name.Length)) throw new ExprParser.InvalidVarException(e.name, "Invalid use of indexing");       // /
                    // With the 1-based positions this arithmetic uses, "s[1..3]" has '[' at 2 and
                    // ']' at 7, equal to the length as the check above demands, so the text
                    // between them is Substring(2, 4) = "1..3".
                    var cutArgs = e.name.Substring(openBracket, closeBracket - openBracket - 1);
                    if (cutArgs.Contains(".."))
                    {
                        var bounds = ExprParser_implementation______.SmartSplit(cutArgs, "..", -1);          // \
                        if (!(bounds.Length == 2)) throw new ExprParser.InvalidVarException(e.name, "Invalid use of string cuting"); // - Разбор обрезки строки
                        varExpr.name = varExpr.name.Remove(openBracket - 1);                                                // /
                        // Remove(openBracket - 1) keeps only the text before '[', "s" in the
                        // example, as the cut's first argument. Each bound text is parsed again
                        // with Expr.FromString and converted, so a bound may be a full expression.
                        res =
                        new OptFunc_CutStr(new ExprParser.OptExprBase[]
                            {
                            varExpr,
                            this.GetOptExpr(ExprParser.Expr.FromString(bounds[0])) as ExprParser.OptExprBase,
                            this.GetOptExpr(ExprParser.Expr.FromString(bounds[1])) as ExprParser.OptExprBase,
                            }
                        );
                    }
                }
                // Checked after the suffix is stripped, so a name such as "[1..2]" is rejected
                // too.
                if (varExpr.name.Length == 0)
                    throw new ExprParser.InvalidVarException(e.name, "Var name can't be empty");
                PABCSystem_implementation______.PABCSystem_implementation______.atv(ref var_names, varExpr.name);
                return res;
            }
        }

        internal ExprParser.IOptExpr GetOptExpr(ExprParser.Expr e)
        {
            {
                // A null node fails every type test and reaches the final throw with a null type
                // argument.
                if (e is ExprParser.NLiteralExpr nlit)
                    return this.GetOptLiteralExpr(nlit);
                else if (e is ExprParser.SLiteralExpr slit)
                    return this.GetOptLiteralExpr(slit);
                else if (e is ExprParser.PlusExpr plus)
                    return this.GetOptPlusExpr(plus);
                else if (e is ExprParser.MltExpr mlt)
                    return this.GetOptMltExpr(mlt);
                else if (e is ExprParser.PowExpr pow)
                    return this.GetOptPowExpr(pow);
                else if (e is ExprParser.FuncExpr func)
                    return this.GetOptFuncExpr(func);
                else if (e is ExprParser.VarExpr varExpr)
                    return this.GetOptVarExpr(varExpr);
                else
                    throw new ExprParser.UnexpectedExprTypeException(e, e?.GetType());
            }
        }

        /// <summary>
        /// conv, when given, rewrites the converted tree before variables are bound.
        /// </summary>
        internal ExprParser.OptExprWrapper GetOptExprWrapper(ExprParser.Expr e, Func<ExprParser.OptExprBase, ExprParser.OptExprBase> conv)
        {
            {
                var opt = this.GetOptExpr(e);
                if (conv != null)
                    opt = conv((opt as ExprParser.OptExprBase));
                // No names are bound as numbers or strings. Every name in var_names becomes an
                // object slot in its enumeration order, and each slot starts as null.
                var n_vars_names =
                    new string[0]
                    {
                    };
                var s_vars_names =
                    new string[0]
                    {
                    };
                var o_vars_names = var_names.ToArray();
                var n_vars = new double[0]
                {
                };
                var s_vars =
                    new string[0]
                    {
                    };
                var o_vars = PABCSystem.PABCSystem.ArrFill(var_names.Count, (object)null);
                // FixVarExprs and the wrapper receive the same array instances, so positions in
                // the name arrays and the value arrays agree.
                opt = opt.FixVarExprs(n_vars, s_vars, o_vars, n_vars_names, s_vars_names, o_vars_names);
                ExprParser.OptExprWrapper wrapper;
                // The wrapper kind follows the node returned by FixVarExprs: numeric first, then
                // string, and anything else is treated as an object node.
                if (opt is ExprParser.OptNExprBase)
                    wrapper = new ExprParser.OptNExprWrapper(opt as ExprParser.OptNExprBase);
                else if (opt is ExprParser.OptSExprBase)
                    wrapper = new ExprParser.OptSExprWrapper(opt as ExprParser.OptSExprBase);
                else
                    wrapper = new ExprParser.OptOExprWrapper(opt as ExprParser.OptOExprBase);
                // SetWrapper links the tree back to the wrapper before the slot arrays are
                // attached.
                opt.SetWrapper(wrapper);
                wrapper.n_vars = n_vars;
                wrapper.s_vars = s_vars;
                wrapper.o_vars = o_vars;
                wrapper.n_vars_names = n_vars_names;
                wrapper.s_vars_names = s_vars_names;
                wrapper.o_vars_names = o_vars_names;
                return wrapper;
            }
        }

        public OptConverter()
        {
            // Runs Initialize so that var_names exists before any conversion.
            Initialize();
        }
        
        /// <summary>
        /// FuncTypeMap and FuncTypesView both read and replace the same static table. Assigning
        /// either one swaps the functions for all converters, and a replacement table needs
        /// lower-case keys for its entries to be found.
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
        
        public static ExprParser.IOptFuncExpr CreateLength(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_Length(args);
        }
        
        public static ExprParser.IOptFuncExpr CreateNum(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_Num(args);
        }
        
        public static ExprParser.IOptFuncExpr CreateKeyCode(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_KeyCode(args);
        }
        
        public static ExprParser.IOptFuncExpr CreateDeflyNum(ExprParser.OptExprBase[] args)
        {
            // DeflyNum is the only factory here that passes a second constructor argument, null.
            return new OptFunc_DeflyNum(args, null);
        }
        
        public static ExprParser.IOptFuncExpr CreateFloor(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_Floor(args);
        }
        
        public static ExprParser.IOptFuncExpr CreateRound(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_Round(args);
        }
        
        public static ExprParser.IOptFuncExpr CreateCeil(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_Ceil(args);
        }
        
        public static ExprParser.IOptFuncExpr CreateStr(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_Str(args);
        }
        
        public static ExprParser.IOptFuncExpr CreateCutStr(ExprParser.OptExprBase[] args)
        {
            return new OptFunc_CutStr(args);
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
