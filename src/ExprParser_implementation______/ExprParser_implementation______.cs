/*
 * Parses expression text into expression-tree objects, using 1-based, inclusive character
 * positions throughout. FindNext, FindStrEnd and SmartCheckAll scan text while stepping over
 * parenthesised, bracketed and quoted spans. SmartSplit uses the same skipping to split only at
 * top level. GetSimpleExpr turns one operand span into a literal, variable, function call, string
 * cut or parenthesised subexpression. ParseOrderedOps combines a list of operand spans and their
 * preceding operators into PowExpr, MltExpr and PlusExpr nodes by precedence. LoadFunc builds a
 * function node from a binary reader according to a type byte.
 */
using System;
using System.Collections.Generic;
using PABCSystem;
using ExprParser;
using StmParser;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Timers;

namespace ExprParser_implementation______
{
  [ExprMarkerAttribute]
  public class ExprParser_implementation______
  {
    /// <summary>
    /// Constant copies of the ArithOp members, usable without the enum prefix.
    /// </summary>
    public const ArithOp none = ArithOp.none;
    public const ArithOp plus = ArithOp.plus;
    public const ArithOp minus = ArithOp.minus;
    public const ArithOp Multiply = ArithOp.Multiply;
    public const ArithOp divide = ArithOp.divide;
    public const ArithOp pow = ArithOp.pow;
    
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, since the other order would also double
    /// the backslash added in front of each quote; a"b gives a\"b and a\b gives a\\b.
    /// </summary>
    public static string EscapeStrSyms(string self)
    {
      return self.Replace("\\","\\\\").Replace("\"","\\\"");
    }
    
    /// <summary>
    /// from is the 1-based position just after an opening quote, and the result is the 1-based
    /// position of the closing quote. A backslash skips the character after it, so escaped quotes
    /// don't end the string. Example: for "a\"b" (positions 1-6) starting at 2, the scan visits 2
    /// and 3, jumps to 5, and returns 6. Running past the end throws
    /// CorrespondingCharNotFoundException, which reports the start position.
    /// </summary>
    public static int FindStrEnd(string self, int from)
    {
      int Result;
      int from0 = from;
      while (true)
      {
        if (from > self.Length)
          throw new CorrespondingCharNotFoundException(self,'\"',from0);
        if (self[from - 1] == '\"')
        {
          Result = from;
          break;
        }
        from += self[from - 1] != '\\'? 1: 2;
      }
      return Result;
    }
    
    /// <summary>
    /// Returns the 1-based position of the first ch at or after from that lies at top level. A '(',
    /// '[' or quote makes the scan jump to its closer through recursion, so any ch inside is
    /// ignored. ch is tested before the bracket checks, so a search for ')' stops at that closer
    /// itself. Example: FindNext("f(a)+b", 1, '+') jumps from 2 to 4 and returns 5.
    /// </summary>
    public static int FindNext(string self, int from, char ch)
    {
      int Result;
      int from0 = from;
      while (true)
      {
        if (from > self.Length)
          throw new CorrespondingCharNotFoundException(self,ch,from0);
        if (self[from - 1] == ch)
        {
          Result = from;
          break;
        }
        if (self[from - 1] == '(')
          from = FindNext(self,from + 1,')');
        else if (self[from - 1] == '\"')
          from = FindStrEnd(self,from + 1);
        else if (self[from - 1] == '[')
          from = FindNext(self,from + 1,']');
        // Steps past the current character, or past the closer that a jump landed on.
        from += 1;
      }
      return Result;
    }
    
    /// <summary>
    /// Splits on str only outside brackets and strings. maxParts is the maximum part count; -1 means
    /// unlimited. Example: SmartSplit("f(a,b),c", ",") gives "f(a,b)" and "c".
    /// </summary>
    public static string[] SmartSplit(string self, string str = " ", int maxParts = -1)
    {
      string[] Result;
      var sepLength = str.Length;
      // Empty text or maxParts 0 gives one empty part, not an empty array.
      if ((self == "") || (maxParts == 0))
      {
        Result = new string[1];
        Result[0] = "";
      }
      else if (maxParts == 1)
      {
        // maxParts 1 returns the text unsplit, without scanning.
        Result = new string[1];
        Result[0] = self;
      }
      else
      {
        // From here on, maxParts counts separators: -1 becomes -2, which the count never reaches,
        // so the split is unlimited.
        maxParts -= 1;
        List<int> p_list = new List<int>();
        int n = 1;
        // Stops when fewer than sepLength characters are left, so a separator at the very end still
        // matches.
        while (n + sepLength - 1 <= self.Length)
        {
          // The separator is tested before the bracket checks, so a separator that starts with a
          // bracket or quote still matches; n is the 1-based start of the match.
          if (System.Linq.Enumerable.All(System.Linq.Enumerable.Range(1,sepLength),i => self[n + i - 2] == str[i - 1]))
          {
            PABCSystem_implementation______.PABCSystem_implementation______.atv(p_list,n);
            // Stops after maxParts-1 separators, so the last part keeps any further separators.
            if (p_list.Count == maxParts)
              break;
          }
          else if (self[n - 1] == '(')
            n = FindNext(self,n + 1,')');
          else if (self[n - 1] == '\"')
            n = FindStrEnd(self,n + 1);
          else if (self[n - 1] == '[')
            n = FindNext(self,n + 1,']');
          n += 1;
        }
        // No separator was found at top level, so the whole text is the only part.
        if (p_list.Count == 0)
        {
          Result = new string[1];
          Result[0] = self;
        }
        else
        {
          Result = new string[p_list.Count + 1];
          for (var i = 0; i < Result.Length; i++)
            Result[i] = "";
          // Parts are cut between the stored positions: for "f(a,b),c" the only separator is at 7,
          // so part 0 is the first 6 characters and the last part starts at 0-based index 7,
          // giving "c".
          Result[0] = self.Substring(0,p_list[0] - 1);
          for (var i = 0; i <= p_list.Count - 2; i++)
            Result[i + 1] = self.Substring(p_list[i] + sepLength - 1,p_list[i + 1] - p_list[i] - sepLength);
          Result[Result.Length - 1] = self.Substring(p_list[p_list.Count - 1] + sepLength - 1);
        }
      }
      return Result;
    }
    
    /// <summary>
    /// True when every top-level character passes f or is in allowed_chars. For a bracket or quote,
    /// only the opening character is tested and the span up to its closer is skipped. Empty text
    /// gives true.
    /// </summary>
    public static bool SmartCheckAll(string self, Func<char,bool> f, params char[] allowed_chars)
    {
      bool Result = true;
      int i = 1;
      while (i <= self.Length)
      {
        if (!(f(self[i - 1]) || allowed_chars.Contains(self[i - 1])))
        {
          Result = false;
          break;
        }
        if (self[i - 1] == '(')
          i = FindNext(self,i + 1,')');
        else if (self[i - 1] == '\"')
          i = FindNext(self,i + 1,'\"');
        else if (self[i - 1] == '[')
          i = FindNext(self,i + 1,']');
        i += 1;
      }
      return Result;
    }
    
    /// <summary>
    /// Parses the operand between 1-based inclusive positions si1 and si2 of text; an empty span
    /// (si1 &gt; si2) throws EmptyExprException.
    /// </summary>
    public static Expr GetSimpleExpr(string text, int si1, int si2)
    {
      Expr Result;
      if (si1 > si2)
        throw new EmptyExprException(text,si1);
      if (text[si1 - 1] == '(')
      {
        // A parenthesised target followed by [from..to] is a string cut. The character after ')'
        // is taken as '[' and skipped. Example: "(s+t)[1..3]" has ')' at 5 and si2 at 11, so the
        // bounds text is "1..3", giving FuncExpr("cutstr", "(s+t)", "1", "3"). Anything other than
        // exactly two bounds throws InvalidUseOfStrCut.
        if (text[si2 - 1] == ']')
        {
          var parenEnd = FindNext(text,si1 + 1,')');
          var cutTarget = text.Substring(si1 - 1,parenEnd - si1 + 1);
          var bounds = SmartSplit(text.Substring(parenEnd + 1,si2 - parenEnd - 2),"..",-1);
          if (bounds.Length != 2)
            throw new InvalidUseOfStrCut(text);
          var args = new string[3];
          args[0] = cutTarget;
          args[1] = bounds[0];
          args[2] = bounds[1];
          Result = new FuncExpr("cutstr",args);
        }
        else
        {
          // Otherwise the characters just inside the outer pair are parsed as a full expression.
          Result = Expr.FromString(text,si1 + 1,si2 - 1);
        }
      }
      else if (text[si1 - 1] == '\"')
      {
        var strEnd = FindStrEnd(text,si1 + 1);
        // strEnd is the 1-based closing quote, so text[strEnd] is the character right after it.
        if ((strEnd != si2) && (text[strEnd] == '['))
        {
          // The cut's ']' must be the last character of the span; otherwise ExtraCharsException is
          // thrown.
          if (FindNext(text,strEnd + 2,']') != si2)
            throw new ExtraCharsException(text,si1,si2,FindNext(text,strEnd + 2,']'));
          var cutTarget = text.Substring(si1 - 1,strEnd - si1 + 1);
          var bounds = SmartSplit(text.Substring(strEnd + 1,si2 - strEnd - 2),"..",-1);
          if (bounds.Length != 2)
            throw new InvalidUseOfStrCut(text);
          var args = new string[3];
          args[0] = cutTarget;
          args[1] = bounds[0];
          args[2] = bounds[1];
          Result = new FuncExpr("cutstr",args);
        }
        else
        {
          // Without a cut, the closing quote must end the span.
          if (strEnd != si2)
            throw new ExtraCharsException(text,si1,strEnd + 1,si2);
          // Drops both quotes, then turns \" back into " and \\ into \.
          Result = new SLiteralExpr(text.Substring(si1,si2 - si1 - 1).Replace("\\\"","\"").Replace("\\\\","\\"));
        }
      }
      else
      {
        var part = text.Substring(si1 - 1,si2 - si1 + 1);
        double number;
        // Only digits and a decimal point are allowed, and a new NumberFormatInfo is
        // culture-independent, so the separator is '.': "3.5" is a number, but "-3" and "1e5" are
        // not.
        if (double.TryParse(part,System.Globalization.NumberStyles.AllowDecimalPoint,new System.Globalization.NumberFormatInfo(),out number))
        {
          Result = new NLiteralExpr(number);
        }
        else if (SmartCheckAll(part,input => PABCSystem_implementation______.PABCSystem_implementation______.IsLetter(input) || PABCSystem_implementation______.PABCSystem_implementation______.IsDigit(input),'_','[','.'))
        {
          // Letters, digits, '_', '.' and bracketed indexes at top level make a variable name,
          // such as a.b[i+1]; digit-only text never gets here, because it already parsed as a
          // number.
          Result = new VarExpr(part);
        }
        else if (!SmartCheckAll(part,input => input != '(') && FindNext(part,FindNext(part,1,'(') + 1,')') == si2 - si1 + 1)
        {
          // Matches when a top-level '(' exists and its ')' is the span's last character:
          // "max(a,f(b,c))" gives the name "max" and the arguments "a" and "f(b,c)".
          var openParen = FindNext(part,1,'(');
          Result = new FuncExpr(part.Substring(0,openParen - 1),SmartSplit(part.Substring(openParen,part.Length - openParen - 1),",",-1));
        }
        else
        {
          throw new CanNotParseException(part);
        }
      }
      return Result;
    }
    public static Expr GetSimpleExpr(string text, ExprCoord ec)
    {
      return GetSimpleExpr(text,ec.StartIndex,ec.EndIndex);
    }
    
    /// <summary>
    /// Each coord is an operand span with the operator in front of it. The first pass folds runs
    /// joined by pow into a PowExpr, and the second folds runs joined by Multiply or divide into an
    /// MltExpr. Entries (none,a),(plus,b),(pow,c),(pow,d),(Multiply,e) become
    /// (plus,PowExpr[b,c,d]), then (plus,MltExpr[PowExpr;e]), and finally a PlusExpr with both a
    /// and that MltExpr positive. coords must not be empty, since First.Next is read.
    /// </summary>
    public static ComplexExpr ParseOrderedOps(string text, List<ExprCoord> coords)
    {
      ComplexExpr Result;
      var operations = new LinkedList<Tuple<ArithOp,Expr>>(coords.Select(c => Tuple.Create<ArithOp,Expr>(c.Op,GetSimpleExpr(text,c))));
      bool wasPower = false;
      var powHandled = new List<Tuple<ArithOp,Expr>>();
      // Starts at the second entry; the first entry's operator is never tested as a run operator.
      var node = operations.First.Next;
      while (node != null)
      {
        if (wasPower)
        {
          if (node.Value.Item1 == ArithOp.pow)
          {
            powHandled.Add(node.Value);
          }
          else
          {
            wasPower = false;
            var powExpr = new PowExpr();
            powExpr.Positive.AddRange(powHandled.Select(ph => ph.Item2));
            // The folded node keeps the operator of the run's first operand, so x-b^c stays a
            // subtraction of the whole power.
            operations.AddBefore(node,Tuple.Create<ArithOp,Expr>(powHandled[0].Item1,powExpr));
            // Entries are removed by value, and Tuple compares by contents.
            foreach (var ph in powHandled)
              operations.Remove(ph);
            powHandled.Clear();
          }
        }
        else if (node.Value.Item1 == ArithOp.pow)
        {
          wasPower = true;
          // A run begins with the operand before the first pow, which is the base.
          powHandled.Add(node.Previous.Value);
          powHandled.Add(node.Value);
        }
        node = node.Next;
      }
      if (wasPower)
      {
        // Reset here because the second pass reuses wasPower and powHandled for Multiply/divide
        // runs.
        wasPower = false;
        var powExpr = new PowExpr();
        powExpr.Positive.AddRange(powHandled.Select(ph => ph.Item2));
        operations.AddLast(Tuple.Create<ArithOp,Expr>(powHandled[0].Item1,powExpr));
        foreach (var ph in powHandled)
          operations.Remove(ph);
        powHandled.Clear();
      }
      node = operations.First.Next;
      while (node != null)
      {
        if (wasPower)
        {
          if ((node.Value.Item1 == ArithOp.Multiply) || (node.Value.Item1 == ArithOp.divide))
          {
            powHandled.Add(node.Value);
          }
          else
          {
            wasPower = false;
            var mltExpr = new MltExpr();
            // The first operand always goes to Positive, whatever its operator; later ones go to
            // Positive for Multiply and Negative for divide, so a/b*c gives Positive [a, c] and
            // Negative [b].
            mltExpr.Positive.Add(powHandled.First().Item2);
            mltExpr.Positive.AddRange(powHandled.Skip(1).Where(mh => mh.Item1 == ArithOp.Multiply).Select(mh => mh.Item2));
            mltExpr.Negative.AddRange(powHandled.Skip(1).Where(mh => mh.Item1 == ArithOp.divide).Select(mh => mh.Item2));
            operations.AddBefore(node,Tuple.Create<ArithOp,Expr>(powHandled[0].Item1,mltExpr));
            foreach (var mh in powHandled)
              operations.Remove(mh);
            powHandled.Clear();
          }
        }
        else if ((node.Value.Item1 == ArithOp.Multiply) || (node.Value.Item1 == ArithOp.divide))
        {
          wasPower = true;
          powHandled.Add(node.Previous.Value);
          powHandled.Add(node.Value);
        }
        node = node.Next;
      }
      if (wasPower)
      {
        var mltExpr = new MltExpr();
        mltExpr.Positive.Add(powHandled.First().Item2);
        mltExpr.Positive.AddRange(powHandled.Skip(1).Where(mh => mh.Item1 == ArithOp.Multiply).Select(mh => mh.Item2));
        mltExpr.Negative.AddRange(powHandled.Skip(1).Where(mh => mh.Item1 == ArithOp.divide).Select(mh => mh.Item2));
        operations.AddLast(Tuple.Create<ArithOp,Expr>(powHandled[0].Item1,mltExpr));
        foreach (var mh in powHandled)
          operations.Remove(mh);
        powHandled.Clear();
      }
      // A lone operand after a leading minus (-a*b, -2^2) goes to the sum below, as its negative
      // part.
      if (operations.Count == 1 && operations.First.Value.Item1 != ArithOp.minus)
      {
        // With one entry left, its expression is returned directly; the as cast gives null if that
        // expression isn't a ComplexExpr.
        Result = operations.First.Value.Item2 as ComplexExpr;
      }
      else if (operations.All(op => op.Item1 > ArithOp.minus))
      {
        // Taken when every remaining operator compares above ArithOp.minus in the enum's order;
        // divide entries become Negative and the rest Positive.
        Result = new MltExpr();
        node = operations.First;
        while (node != null)
        {
          if (node.Value.Item1 == ArithOp.divide)
            Result.Negative.Add(node.Value.Item2);
          else
            Result.Positive.Add(node.Value.Item2);
          node = node.Next;
        }
      }
      else
      {
        // Minus entries are subtracted, and all others, including the first entry, are added.
        Result = new PlusExpr();
        node = operations.First;
        while (node != null)
        {
          if (node.Value.Item1 == ArithOp.minus)
            Result.Negative.Add(node.Value.Item2);
          else
            Result.Positive.Add(node.Value.Item2);
          node = node.Next;
        }
      }
      return Result;
    }
    
    /// <summary>
    /// Picks the OptFunc type for the type byte t and lets its constructor read the rest from br,
    /// passing along the double, string and object arrays nv, sv and ov. Any byte outside 1 to 9
    /// throws InvalidFuncTException.
    /// </summary>
    public static IOptFuncExpr LoadFunc(BinaryReader br, byte t, double[] nv, string[] sv, object[] ov)
    {
      IOptFuncExpr Result;
      switch (t)
      {
        case 1:
          Result = new OptFunc_Length(br,nv,sv,ov);
          break;
        case 2:
          Result = new OptFunc_Num(br,nv,sv,ov);
          break;
        case 3:
          Result = new OptFunc_KeyCode(br,nv,sv,ov);
          break;
        case 4:
          Result = new OptFunc_DeflyNum(br,nv,sv,ov);
          break;
        case 7:
          Result = new OptFunc_Floor(br,nv,sv,ov);
          break;
        case 8:
          Result = new OptFunc_Round(br,nv,sv,ov);
          break;
        case 9:
          Result = new OptFunc_Ceil(br,nv,sv,ov);
          break;
        case 5:
          Result = new OptFunc_Str(br,nv,sv,ov);
          break;
        case 6:
          Result = new OptFunc_CutStr(br,nv,sv,ov);
          break;
        default:
          throw new InvalidFuncTException(t);
      }
      return Result;
    }
  }
  /// <summary>
  /// Empty attribute that tags ExprParser_implementation______ and holds no data.
  /// </summary>
  public class ExprMarkerAttribute: Attribute
  {
    public ExprMarkerAttribute() {}
  }
}

/// <summary>
/// SmartSplit and EscapeStrSyms called as string extensions (text.SmartSplit(" ", 2)) from any file.
/// </summary>
public static class ExprStrExtensions
{
  /// <summary>
  /// Forwards with the same defaults: a space separator and unlimited parts.
  /// </summary>
  public static string[] SmartSplit(this string self, string str = " ", int maxParts = -1) => ExprParser_implementation______.ExprParser_implementation______.SmartSplit(self, str, maxParts);
  public static string EscapeStrSyms(this string self) => ExprParser_implementation______.ExprParser_implementation______.EscapeStrSyms(self);
}
