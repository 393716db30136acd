using ScriptParser;
using PABCSystem;
using System.Runtime.CompilerServices;

namespace ExprParser
{
}
