using System;
using System.Collections.Generic;
using ExprParser;
using System.IO;

namespace StmParser
{
	#region OperStm

	///<summary>Базовый класс операторов, которые является запускаемыми</summary>
	public abstract class OperStmBase : StmBase
	{
		///<summary>Создает объект на основе названия его типа и его параметров</summary>
		///<param name="bl">Лист</param>
		///<param name="par">Параметры</param>
		public static OperStmBase FromString(StmBlock bl,string[] par)
		{
			// Names are compared without case. par[0] must exist, and an unknown name throws
			// UndefinedOperNameException.
			OperStmBase res;
			if (par[0].ToLower()=="key") res = new OperKey(bl,par);
			else if (par[0].ToLower()=="keyd") res = new OperKeyDown(bl,par);
			else if (par[0].ToLower()=="keyu") res = new OperKeyUp(bl,par);
			else if (par[0].ToLower()=="keyp") res = new OperKeyPress(bl,par);
			else if (par[0].ToLower()=="mouse") res = new OperMouse(bl,par);
			else if (par[0].ToLower()=="moused") res = new OperMouseDown(bl,par);
			else if (par[0].ToLower()=="mouseu") res = new OperMouseUp(bl,par);
			else if (par[0].ToLower()=="mousep") res = new OperMousePress(bl,par);
			else if (par[0].ToLower()=="mousepos") res = new OperMousePos(bl,par);
			else if (par[0].ToLower()=="getkey") res = new OperGetKey(bl,par);
			else if (par[0].ToLower()=="getkeytrigger") res = new OperGetKeyTrigger(bl,par);
			else if (par[0].ToLower()=="getmousepos") res = new OperGetMousePos(bl,par);
			else if (par[0].ToLower()=="call") res = new OperCall(bl,par);
			else if (par[0].ToLower()=="callif") res = new OperCallIf(bl,par);
			else if (par[0].ToLower()=="jump") res = new OperJump(bl,par);
			else if (par[0].ToLower()=="jumpif") res = new OperJumpIf(bl,par);
			else if (par[0].ToLower()=="susp") res = new OperSusp();
			else if (par[0].ToLower()=="return") res = new OperReturn();
			else if (par[0].ToLower()=="halt") res = new OperHalt();
			else if (par[0].ToLower()=="sleep") res = new OperSleep(bl,par);
			else if (par[0].ToLower()=="random") res = new OperRandom(bl,par);
			else if (par[0].ToLower()=="output") res = new OperOutput(bl,par);
			else
			{
				throw new UndefinedOperNameException(bl,par[0]);
			}
			return res;
		}

		public override void Save(BinaryWriter bw)
		{
			// Kind byte 1 marks a runnable statement. Each subclass writes its group and type
			// bytes after this one.
			bw.Write((byte)1);
		}

		public static OperStmBase Load(BinaryReader br,StmBlock[] bls)
		{
			OperStmBase res;
			// A record is a group byte followed by a type byte. The group byte comes after the
			// leading kind byte, which the caller reads before choosing this method. Codes 1..4
			// are the expression forms. Codes 0x81..0x84 are the constant forms produced by
			// optimization. Each write must match these codes exactly, or loading throws
			// InvalidOperTException.
			var h = new { p = br.ReadByte(), t = br.ReadByte() };
			if (h.p==1)
			{
				switch (h.t)
				{
					case 1: 	res = OperKey.Load(br);		break;
					case 2: 	res = OperKeyDown.Load(br);		break;
					case 3: 	res = OperKeyUp.Load(br);		break;
					case 4: 	res = OperKeyPress.Load(br);	break;
					
					case (byte)'\x82':	res = OperConstKeyDown.Load(br);		break;
					case (byte)'\x83':	res = OperConstKeyUp.Load(br);	break;
					case (byte)'\x84':	res = OperConstKeyPress.Load(br);	break;
					
					default: throw new InvalidOperTException(h.p,h.t);
				}
			}
			else if (h.p==2)
			{
				switch (h.t)
				{
					case 1: 	res = OperMouse.Load(br);		break;
					case 2: 	res = OperMouseDown.Load(br);		break;
					case 3: 	res = OperMouseUp.Load(br);		break;
					case 4: 	res = OperMousePress.Load(br);	break;
					
					case (byte)'\x82':	res = OperConstMouseDown.Load(br);		break;
					case (byte)'\x83':	res = OperConstMouseUp.Load(br);	break;
					case (byte)'\x84':	res = OperConstMousePress.Load(br);	break;
					
					default: throw new InvalidOperTException(h.p,h.t);
				}
			}
			else if (h.p==3)
			{
				switch (h.t)
				{
					case 1: res = OperMousePos.Load(br);	break;
					case 2: res = OperGetKey.Load(br);	break;
					case 3: res = OperGetKeyTrigger.Load(br);	break;
					case 4: res = OperGetMousePos.Load(br);	break;
					
					case (byte)'\x81':	res = OperConstMousePos.Load(br);	break;
					case (byte)'\x82':	res = OperConstGetKey.Load(br);	break;
					case (byte)'\x83':	res = OperConstGetKeyTrigger.Load(br);	break;
					
					default: throw new InvalidOperTException(h.p,h.t);
				}
			}
			else if (h.p==4)
			{
				switch (h.t)
				{
					case 1: res = new OperSusp();	break;
					case 2: res = new OperReturn();	break;
					case 3: res = new OperHalt();	break;
					
					default: throw new InvalidOperTException(h.p,h.t);
				}
			}
			else if (h.p==(byte)PCUCode.StmCode)
			{
				switch (h.t)
				{
					case (byte)StmType.Jump: 	res = OperJump.Load(br,bls);		break;
					case (byte)StmType.JumpIf: 	res = OperJumpIf.Load(br,bls);		break;
					case (byte)StmType.Call: 	res = OperCall.Load(br,bls);		break;
					case (byte)StmType.CallIf: 	res = OperCallIf.Load(br,bls);	break;
					
					case (byte)'\x81':	res = OperConstJump.Load(br,bls);		break;
					case (byte)'\x82':	res = OperWrapedJump.Load(br,bls);	break;
					case (byte)'\x83':	res = OperConstCall.Load(br,bls);		break;
					case (byte)'\x84':	res = OperWrapedCall.Load(br,bls);	break;
					
					default: throw new InvalidOperTException(h.p,h.t);
				}
			}
			else if (h.p==6)
			{
				switch (h.t)
				{
					case 1: 	res = OperSleep.Load(br);		break;
					case 2: 	res = OperRandom.Load(br);		break;
					case 3: 	res = OperOutput.Load(br);		break;
					
					case (byte)'\x81':	res = OperConstSleep.Load(br);		break;
					
					case (byte)'\x83':	res = OperConstOutput.Load(br);		break;
					
					default: throw new InvalidOperTException(h.p,h.t);
				}
			}
			
			else throw new InvalidOperTException(h.p,h.t);
			
			return res;
		}
	}

	#endregion

	#region DrctStm

	///<summary>Базовый класс директив, которые не загружаются в виде объектов в скрипт</summary>
	public abstract class DrctStmBase : StmBase
	{
		///<summary>Создает объект на основе названия его типа и его параметров</summary>
		///<param name="bl">Лист</param>
		///<param name="par">Параметры</param>
		public static DrctStmBase FromString(StmBlock bl,string s,string[] par)
		{
			// Directives change the block or script while it is being parsed and produce no
			// statement, so the method always returns null.
			if (s.ToLower()=="!fref") DrctFRef.Create(bl,par);
			else if (s.ToLower()=="!sngdef") DrctSngDef.Create(bl,par);
			else if ((s.ToLower()=="!startpos") && (bl.Label!="") && (bl.Statements.Count==0) && !bl.StartPos)
			{
				bl.OwnerScript.start_pos_def = true;
				bl.StartPos = true;
			}
			else if (s.ToLower()=="!startpos") throw new InvalidUseStartPosException(bl.OwnerScript);
			else
			{
				throw new UndefinedDirectiveNameException(bl,s);
			}
			return null;
		}

		/// <summary>
		/// Directives are never built as objects, so creating one throws.
		/// </summary>
		internal DrctStmBase()
		{
			throw new NotSupportedException();
		}

		public override bool IsSame(StmBase stm)
		{
			throw new NotSupportedException();
		}

		///<summary>Оптимизация объектов, которые использует оператор, включая итоговую</summary>
		///<param name="prev_bls">Листы, которые можно трактовать как будто они обработаны до этого листа</param>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		public override StmBase Optimize(IEnumerable<StmBlock> prev_bls,HashSet<string> nvn,HashSet<string> svn)
		{
			return null;
		}

		///<summary>Собирает действия, которые нужно будет выполнять при запуске блока</summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[0];
		}

		public override void Save(BinaryWriter bw)
		{
			// Kind byte 2 marks a directive. No directive type is accepted on load, so any saved
			// directive record throws InvalidDrctTException.
			bw.Write((byte)2);
		}
		
		public static DrctStmBase Load(BinaryReader br,StmBlock[] bls)
		{
			var h = new { p = br.ReadByte(), t = br.ReadByte() };
			if (h.p==1)
			{
				switch (h.t)
				{
					
					default: throw new InvalidDrctTException(h.p,h.t);
				}
			}
			else throw new InvalidDrctTException(h.p,h.t);
		}
	}

	///<summary>Directive "!FRef file": reads the file, named relative to the folder of the block's file</summary>
	public sealed class DrctFRef : DrctStmBase
	{
		public static void Create(StmBlock bl,string[] par)
		{
			if (par.Length<2) throw new InsufficientStmParamCount(bl.OwnerScript,2,par);
			// ReadFile throws RefFileNotFound for a missing file and skips one already read.
			bl.OwnerScript.ReadFile(null,Script.CombinePaths(System.IO.Path.GetDirectoryName(bl.fname),par[1]));
		}
	}

	///<summary>Directive "!SngDef name num|str none|read_only|init_only [value]": fixes a variable's type and access</summary>
	public sealed class DrctSngDef : DrctStmBase
	{
		public static void Create(StmBlock bl,string[] par)
		{
			if (par.Length<4) throw new InsufficientStmParamCount(bl.OwnerScript,4,par);
			bool is_num;
			if (par[2].ToLower()=="num") is_num = true;
			else if (par[2].ToLower()=="str") is_num = false;
			else throw new InvalidVarTypeException(bl,par[2]);
			VarAccessT acc;
			if (par[3].ToLower()=="none") acc = VarAccessT.none;
			else if (par[3].ToLower()=="read_only") acc = VarAccessT.read_only;
			else if (par[3].ToLower()=="init_only") acc = VarAccessT.init_only;
			else throw new InvalidVarAccessTypeException(bl,par[3]);
			// Only a constant (init_only) takes a value, and it must have one.
			if ((acc==VarAccessT.init_only)!=(par.Length>4)) throw new InvalidUseOfConstDefException(bl,par[1]);
			object val = null;
			if (acc==VarAccessT.init_only)
			{
				// The value must optimize to a literal of the declared type.
				if (is_num)
				{
					var v = new DInputNValue(par[4]).Optimize(new HashSet<string>(),new HashSet<string>());
					if (!(v is SInputNValue)) throw new ConstExprExpectedException(bl,par[4]);
					val = v.res;
				}
				else
				{
					var v = new DInputSValue(par[4]).Optimize(new HashSet<string>(),new HashSet<string>());
					if (!(v is SInputSValue)) throw new ConstExprExpectedException(bl,par[4]);
					val = v.res;
				}
			}
			bl.OwnerScript.AddSngDef(par[1],is_num,val,acc,bl.fname);
		}
	}

	#endregion

	#region InputNValue

	///<summary>Базовый класс значения числового входа</summary>
	public abstract class InputNValue
	{
		///<summary>Результат расчёта</summary>
		public double res;
		
		public abstract bool IsSame(InputNValue val);

		public abstract void Save(BinaryWriter bw);

		///<summary>Собирает действия, которые нужно будет выполнять при запуске блока</summary>
		public virtual Action<ExecutingContext> GetCalc()
		{
			// Constant inputs return null because there is nothing to compute at run time.
			return null;
		}
		
		///<summary>Оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		public virtual InputNValue Optimize(HashSet<string> nvn,HashSet<string> svn)
		{
			return this;
		}
		
		///<summary>Итоговая оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		///<param name="ovn">список определённых пользовательских операторных переменных</param>
		public virtual InputNValue FinalOptimize(HashSet<string> nvn,HashSet<string> svn,HashSet<string> ovn)
		{
			return this;
		}

		///<summary>Заменяет переменную vname на выражение oe</summary>
		///<param name="vname">Название переменной</param>
		///<param name="oe">Выражения</param>
		///<param name="envn">типы входных числовых переменных</param>
		///<param name="esvn">типы входных строковых переменных</param>
		///<param name="eovn">типы входных операторных переменных</param>
		public virtual InputNValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			return this;
		}

		///<summary>Получить все выражения использующий этот вход</summary>
		public virtual IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return new OptExprWrapper[0];
		}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static InputNValue Load(BinaryReader br)
		{
			InputNValue res;
			var t = br.ReadByte();
			switch (t)
			{
				case 1: 	res = SInputNValue.Load(br);		break;
				case 2: 	res = DInputNValue.Load(br);		break;
				
				
				default: throw new InvalidInpTException(t);
			}
			
			return res;
		}
	}

	///<summary>Константное значение числового входа</summary>
	public sealed class SInputNValue : InputNValue
	{
		public SInputNValue(double res)
		{
			this.res = res;
		}
		
		protected internal SInputNValue()
		{
		}
		
		public override bool IsSame(InputNValue val)
		{
			return val is SInputNValue sval && res==sval.res;
		}

		public override void Save(BinaryWriter bw)
		{
			// Type byte 1 followed by the 8-byte double. This pairs with case 1 in
			// InputNValue.Load.
			bw.Write((byte)1);
			bw.Write(res);
		}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static SInputNValue Load(BinaryReader br)
		{
			SInputNValue res = new SInputNValue();
			res.res = br.ReadDouble();
			
			return res;
		}
		
		public override string ToString()
		{
			return this.res.ToString(StmBase.NumberFormat);
		}
	}
	
	///<summary>Динамическое значение числового входа (содержит выражение)</summary>
	public sealed class DInputNValue : InputNValue
	{
		///<summary>Выражение</summary>
		public OptNExprWrapper oe;

		/// <summary>
		/// Stores the value in res so the owning statement can read it after the calc actions run.
		/// </summary>
		public void Calc(ExecutingContext ec)
		{
			this.res = oe.CalcN(ec.NumericVars,ec.StringVars);
		}
		
		public DInputNValue(string s)
		{
			// The expression must be numeric. The "as" cast gives null when the wrapper is not an
			// OptNExprWrapper.
			oe = OptExprWrapper.FromExpr(Expr.FromString(s),a=>OptExprBase.AsDefinitelyNumExpr(a,null)) as OptNExprWrapper;
		}
		
		public DInputNValue(OptNExprWrapper oe)
		{
			this.oe = oe;
		}
		
		protected internal DInputNValue()
		{
		}
		
		public override bool IsSame(InputNValue val)
		{
			return val is DInputNValue dval && oe.IsSame(dval.oe);
		}
		
		///<summary>Переводит объект в ссответствующий класс без входов, если это возможно</summary>
		public InputNValue Simplify(OptNExprWrapper noe)
		{
			// A literal result becomes a constant input. If the optimized wrapper is the same
			// object, this instance is kept. Otherwise a new dynamic input wraps the new
			// expression.
			if (noe.Main is OptNLiteralExpr loe)
				return new SInputNValue(loe.res);
			else if (oe==noe)
				return this;
			else
				return new DInputNValue(noe);
		}
		
		///<summary>Оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		public override InputNValue Optimize(HashSet<string> nvn,HashSet<string> svn)
		{
			return Simplify((OptNExprWrapper)oe.Optimize(nvn,svn));
		}
		
		///<summary>Итоговая оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		///<param name="ovn">список определённых пользовательских операторных переменных</param>
		public override InputNValue FinalOptimize(HashSet<string> nvn,HashSet<string> svn,HashSet<string> ovn)
		{
			return Simplify((OptNExprWrapper)oe.FinalOptimize(nvn,svn,ovn));
		}
		
		///<summary>Заменяет переменную vname на выражение oe</summary>
		///<param name="vname">Название переменной</param>
		///<param name="oe">Выражения</param>
		///<param name="envn">типы входных числовых переменных</param>
		///<param name="esvn">типы входных строковых переменных</param>
		///<param name="eovn">типы входных операторных переменных</param>
		public override InputNValue ReplaceVar(string vname,OptExprBase oe,string[] envn, string[] esvn, string[] eovn)
		{
			return Simplify((OptNExprWrapper)this.oe.ReplaceVar(vname,oe,envn,esvn,eovn));
		}
		
		///<summary>Получить все выражения использующий этот вход</summary>
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return new OptExprWrapper[] { oe };
		}
		
		public override void Save(BinaryWriter bw)
		{
			// Type byte 2 followed by the expression, read back by case 2 of InputNValue.Load.
			bw.Write((byte)2);
			oe.Save(bw);
		}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static DInputNValue Load(BinaryReader br)
		{
			DInputNValue res = new DInputNValue();
			res.oe = (OptNExprWrapper)OptExprWrapper.Load(br);
			
			return res;
		}
		
		///<summary>Собирает действия, которые нужно будет выполнять при запуске блока</summary>
		public override Action<ExecutingContext> GetCalc()
		{
			return Calc;
		}

		public override string ToString()
		{
			string res = "";
			res+=oe.ToString();
			return res;
		}
	}

	#endregion

	#region InputSValue

	
	///<summary>Базовый класс значения строкового входа</summary>
	public abstract class InputSValue
	{
		///<summary>Результат расчёта</summary>
		public string res;

		public abstract bool IsSame(InputSValue val);

		public abstract void Save(BinaryWriter bw);

		public void EnsureResNotNull()
		{
			// Replaces null with "" so later comparisons and writes such as Save never see null.
			if (string.IsNullOrEmpty(res)) res="";
		}

		public InputSValue()
		{
			EnsureResNotNull();
		}

		///<summary>Собирает действия, которые нужно будет выполнять при запуске блока</summary>
		public virtual Action<ExecutingContext> GetCalc()
		{
			return null;
		}
		
		///<summary>Оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		public virtual InputSValue Optimize(HashSet<string> nvn,HashSet<string> svn)
		{
			return this;
		}
		
		///<summary>Итоговая оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		///<param name="ovn">список определённых пользовательских операторных переменных</param>
		public virtual InputSValue FinalOptimize(HashSet<string> nvn,HashSet<string> svn,HashSet<string> ovn)
		{
			return this;
		}

		///<summary>Заменяет переменную vname на выражение oe</summary>
		///<param name="vname">Название переменной</param>
		///<param name="oe">Выражения</param>
		///<param name="envn">типы входных числовых переменных</param>
		///<param name="esvn">типы входных строковых переменных</param>
		///<param name="eovn">типы входных операторных переменных</param>
		public virtual InputSValue ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			return this;
		}

		///<summary>Получить все выражения использующий этот вход</summary>
		public virtual IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return new OptExprWrapper[0];
		}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static InputSValue Load(BinaryReader br)
		{
			InputSValue res;
			var t = br.ReadByte();
			switch (t)
			{
				case 1: 	res = SInputSValue.Load(br);		break;
				case 2: 	res = DInputSValue.Load(br);		break;
				
				
				default: throw new InvalidInpTException(t);
			}
			
			return res;
		}
	}

	///<summary>Константное значение строкового входа</summary>
	public sealed class SInputSValue : InputSValue
	{
		public SInputSValue(string res)
		{
			this.res = res;
		}
		
		protected internal SInputSValue()
		{
		}
		
		public override bool IsSame(InputSValue val)
		{
			return val is SInputSValue sval && res==sval.res;
		}

		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write(res);
		}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static SInputSValue Load(BinaryReader br)
		{
			SInputSValue res = new SInputSValue();
			res.res = br.ReadString();
			
			return res;
		}
		
		public override string ToString()
		{
			return string.Format("\"{0}\"",this.res);
		}
	}
	
	///<summary>Динамическое значение строкового входа (содержит выражение)</summary>
	public sealed class DInputSValue : InputSValue
	{
		///<summary>Выражение</summary>
		public OptSExprWrapper oe;

		public void Calc(ExecutingContext ec)
		{
			this.res = oe.CalcS(ec.NumericVars,ec.StringVars);
		}
		
		public DInputSValue(string s)
		{
			oe = OptExprWrapper.FromExpr(Expr.FromString(s),OptExprBase.AsStrExpr) as OptSExprWrapper;
		}
		
		public DInputSValue(OptSExprWrapper oe)
		{
			this.oe = oe;
		}
		
		protected internal DInputSValue()
		{
		}
		
		public override bool IsSame(InputSValue val)
		{
			return val is DInputSValue dval && oe.IsSame(dval.oe);
		}
		
		///<summary>Переводит объект в ссответствующий класс без входов, если это возможно</summary>
		public InputSValue Simplify(OptSExprWrapper noe)
		{
			// Same rule as the numeric version: a literal becomes SInputSValue, an unchanged
			// wrapper keeps this instance, and anything else gets a new wrapper.
			if (noe.Main is OptSLiteralExpr loe)
				return new SInputSValue(loe.res);
			else if (oe==noe)
				return this;
			else
				return new DInputSValue(noe);
		}
		
		///<summary>Оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		public override InputSValue Optimize(HashSet<string> nvn,HashSet<string> svn)
		{
			return Simplify((OptSExprWrapper)oe.Optimize(nvn,svn));
		}
		
		///<summary>Итоговая оптимизация объектов, которые использует значение</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		///<param name="ovn">список определённых пользовательских операторных переменных</param>
		public override InputSValue FinalOptimize(HashSet<string> nvn,HashSet<string> svn,HashSet<string> ovn)
		{
			return Simplify((OptSExprWrapper)oe.FinalOptimize(nvn,svn,ovn));
		}
		
		///<summary>Заменяет переменную vname на выражение oe</summary>
		///<param name="vname">Название переменной</param>
		///<param name="oe">Выражения</param>
		///<param name="envn">типы входных числовых переменных</param>
		///<param name="esvn">типы входных строковых переменных</param>
		///<param name="eovn">типы входных операторных переменных</param>
		public override InputSValue ReplaceVar(string vname,OptExprBase oe,string[] envn, string[] esvn, string[] eovn)
		{
			return Simplify((OptSExprWrapper)this.oe.ReplaceVar(vname,oe,envn,esvn,eovn));
		}
		
		///<summary>Получить все выражения использующий этот вход</summary>
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return new OptExprWrapper[] { oe };
		}
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)2);
			oe.Save(bw);
		}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static DInputSValue Load(BinaryReader br)
		{
			DInputSValue res = new DInputSValue();
			res.oe = (OptSExprWrapper)OptExprWrapper.Load(br);
			
			return res;
		}
		
		///<summary>Собирает действия, которые нужно будет выполнять при запуске блока</summary>
		public override Action<ExecutingContext> GetCalc()
		{
			return Calc;
		}

		public override string ToString()
		{
			string res = "";
			res+=oe.ToString();
			return res;
		}
	}

	#endregion

	#region StmBlockRef

	//фрагмент ссылки на лист (пустая ссылка пишется если res=="")
	#region NStmBlockRef
	///<summary>Сcылка на лист, которая указывает на фиксированное место</summary>
	public sealed class StaticStmBlockRef : StmBlockRef
	{
		public StmBlock bl;
		
		///<summary>Получить ссылаемый лист</summary>
		public override StmBlock GetBlock(Script scr)
		{
			return this.bl;
		}
		
		public StaticStmBlockRef(StmBlock bl)
		{
			this.bl = bl;
		}
		
		protected internal StaticStmBlockRef()
		{
		}
		
		public override bool IsSame(StmBlockRef @ref)
		{
			return @ref is StaticStmBlockRef sref && bl==sref.bl;
		}
		
		public override void Save(BinaryWriter bw)
  	{
			bw.Write((byte)1);
			// A null block is saved as id -1, and Load turns -1 back into a null block.
			if (bl==null)
				bw.Write(-1);
			else
				bl.SaveId(bw);
  	}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static StaticStmBlockRef Load(BinaryReader br,StmBlock[] bls)
		{
			StaticStmBlockRef res = new StaticStmBlockRef();
			var id = br.ReadInt32();
			// The id is an index into the block table passed in. Any value outside 0..Length-1
			// other than -1 throws InvalidStmBlIdException.
			if (id!=-1)
			{
				if (id>=0 && id<bls.Length)
					res.bl = bls[id];
				else
					throw new InvalidStmBlIdException(id,bls.Length);
			}
			
			return res;
		}
		
		///<summary>Для интерфейса</summary>
		public override string ToString()
		{
			// Shows the block's file plus label, relative to the script's main path.
			return bl!=null ? string.Format("\"{0}\"",Script.GetRelativePath(bl.OwnerScript.main_path,bl.fname+bl.Label)) : "null";
		}
	}
	
	///<summary>Сcылка на лист, которая подсчитывается во время исполнения</summary>
	public sealed class DynamicStmBlockRef : StmBlockRef
	{
		///<summary>Выражение читающее строку</summary>
		public InputSValue s;
		///<summary>Последний использованный основной файл</summary>
		public string org_fname;
		
		public void EnsureOrgFnameNotNull()
		{
			if (string.IsNullOrEmpty(org_fname)) org_fname="";
		}

		public override bool IsSame(StmBlockRef @ref)
		{
			return @ref is DynamicStmBlockRef dref && s.IsSame(dref.s) && org_fname==dref.org_fname;
		}
		
		public override Action<ExecutingContext> GetCalc()
		{
			return s.GetCalc();
		}
		
		///<summary>Получить ссылаемый лист</summary>
		public override StmBlock GetBlock(Script scr)
		{
			StmBlock bl = null;
			
			string bname = s.res;
			// An empty string gives a null block instead of a lookup.
			if (bname!="")
			{
				// A name that starts with "#" is a label in the last main file, so org_fname is
				// put in front of it. Any other name is a path relative to that file's folder.
				// Names without "#" get a trailing "#" to form the block key, so a file name alone
				// finds the block keyed by the file name plus "#".
				if (bname.StartsWith("#")) bname = org_fname+bname;
				else
				{
					bname = Script.CombinePaths(System.IO.Path.GetDirectoryName(org_fname),bname);
				}
				
				if (!bname.Contains("#")) bname += "#";
				
				// A missing name means its file has not been read yet. ReadFile loads that file,
				// and AllCheckSngDef runs before the second lookup, so the new blocks are checked
				// before one of them is returned. If the name is still absent after loading,
				// LabelNotFoundException is thrown.
				if (!scr.Blocks.ContainsKey(bname))//проверяет, нужно ли подключить модуль
				{
					scr.ReadFile(null,bname);
					scr.AllCheckSngDef();
					if (!scr.Blocks.ContainsKey(bname)) throw new LabelNotFoundException(null,bname);
				}
				
				bl = scr.Blocks[bname];
			}
			
			return bl;
		}
		
		public DynamicStmBlockRef(InputSValue s, string org_fname)
		{
			this.s = s;
			this.org_fname = org_fname;
			EnsureOrgFnameNotNull();
		}
		
		protected internal DynamicStmBlockRef()
		{
			EnsureOrgFnameNotNull();
		}
		
		///<summary>Переводит объект в ссответствующий класс без входов, если это возможно</summary>
		public StmBlockRef Simplify(Script scr,InputSValue ns)
		{
			// A constant string is resolved at optimize time into a static reference. GetBlock may
			// load files here, and it throws if the label is missing. s is replaced first because
			// GetBlock reads s.res. When scr is null (ReplaceVar), nothing is resolved and the
			// result stays dynamic.
			if (scr!=null && ns is SInputSValue)//!!! если не окажется блока с таким именем, программа крашнется во время компиляции
			{
				s = ns;
				return new StaticStmBlockRef(GetBlock(scr));
			}
			else if (s==ns)
				return this;
			else
				return new DynamicStmBlockRef(ns,org_fname);
		}

		///<summary>Оптимизация объектов, которые использует ссылка на лист</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		public override StmBlockRef Optimize(Script scr,HashSet<string> nvn,HashSet<string> svn)
		{
			return Simplify(scr,s.Optimize(nvn,svn));
		}
		
		public StmBlockRef Optimize(Script scr)
		{
			return Optimize(scr,new HashSet<string>(),new HashSet<string>());
		}
		
		///<summary>Итоговая оптимизация объектов, которые использует ссылка на лист</summary>
		///<param name="nvn">список определённых числовых переменных</param>
		///<param name="svn">список определённых строковых переменных</param>
		///<param name="ovn">список определённых пользовательских операторных переменных</param>
		public override StmBlockRef FinalOptimize(Script scr,HashSet<string> nvn,HashSet<string> svn,HashSet<string> ovn)
		{
			return Simplify(scr,s.FinalOptimize(nvn,svn,ovn));
		}

		///<summary>Заменяет переменную vname на выражение oe</summary>
		///<param name="vname">Название переменной</param>
		///<param name="oe">Выражения</param>
		///<param name="envn">типы входных числовых переменных</param>
		///<param name="esvn">типы входных строковых переменных</param>
		///<param name="eovn">типы входных операторных переменных</param>
		public override StmBlockRef ReplaceVar(string vname,OptExprBase oe,string[] envn, string[] esvn, string[] eovn)
		{
			// No script is passed, so a replacement that yields a constant string stays a
			// DynamicStmBlockRef and no files are read.
			return Simplify(null,s.ReplaceVar(vname,oe,envn,esvn,eovn));
		}

		///<summary>Получить все выражения использующий эту ссылку на лист</summary>
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return s.GetAllExprs();
		}
		
		public override void Save(BinaryWriter bw)
  	{
			bw.Write((byte)2);
			this.s.Save(bw);
			bw.Write(org_fname);
  	}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static DynamicStmBlockRef Load(BinaryReader br)
		{
			DynamicStmBlockRef res = new DynamicStmBlockRef();
			res.s = InputSValue.Load(br);
			res.org_fname = br.ReadString();
			
			return res;
		}

		///<summary>Для интерфейса</summary>
		public override string ToString()
		{
			return s.ToString();
		}
	}
	
	#endregion
	
	#endregion
	
	public sealed class OperConstKeyDown : OperStmBase
	{
		[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "keybd_event", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, uint dwExtraInfo);

		public byte KeyCode;

		internal void Calc(ExecutingContext ec)
		{
			// Sends a key-down event with scan code 0 and no flags.
			keybd_event(KeyCode,0,0,0);
		}
		internal void CalcSuppr(ExecutingContext ec)
		{
			// Sets bit 7 (the pressed flag) and flips bit 0 from its stored value, so each
			// suppressed press toggles the low bit the way a lock key alternates. Example: stored
			// 0x00 becomes 0x81, and stored 0x81 becomes 0x80.
			ec.OwnerScript.SupprIO.Down(KeyCode);
		}
		
		///<summary>Создает новый объект на основе кода клавиши и листа</summary>
		///<param name="bl">Лист</param>
		public OperConstKeyDown(byte kk,StmBlock bl)
		{
			this.KeyCode = kk;
			
			//инициализируем поля базового класса
			this.Block = bl;
			this.OwnerScript = bl.OwnerScript;
		}
		
		protected internal OperConstKeyDown()
		{
		}
		
		public override bool IsSame(StmBase stm)
		{
			// Two statements match only when both are constant key-downs with the same code.
			if (!(stm is OperConstKeyDown o)) return false;
			return KeyCode==o.KeyCode;
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)1);
			// Writes group 1, type 0x82 after the kind byte from base.Save. Load reads these bytes
			// back, so the order here must match OperStmBase.Load.
			bw.Write((byte)0x82);
			bw.Write(KeyCode);
		}
		
		/// <summary>Создает объект из сохраненного поля</summary>
		/// <param name="br">Ридер</param>
		public static OperStmBase Load(BinaryReader br)
		{
			OperConstKeyDown ostm = new OperConstKeyDown();
			ostm.KeyCode = br.ReadByte();
			
			return ostm;
		}
		
		///<summary>Собирает действия, которые нужно будет выполнять при запуске блока</summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			// Picks the action once, when the actions are collected. If SupprIO is set later, this
			// statement still sends real key events, and if it is cleared later, it still writes
			// to the suppressed key state.
			return new Action<ExecutingContext>[] { OwnerScript.SupprIO!=null ? new Action<ExecutingContext>(this.CalcSuppr) : (new Action<ExecutingContext>(this.Calc)) };
		}

		public override string ToString()
		{
			return string.Format("KeyD {0} [Const]",KeyCode);
		}
	}
}
