/*
 * Declares an empty marker class tagged with ParserMarkerAttribute, an attribute that carries no
 * data.
 */
using System;
using PABCSystem;
using ExprParser;
using StmParser;
using System.Windows.Forms;
using System.Timers;

namespace ExprParser
{
  [ParserMarkerAttribute]
  public class ExprParserMarker
  {
  }
  public class ParserMarkerAttribute: Attribute
  {
    public ParserMarkerAttribute() {}
  }
}
