/*
 * Turns call syntax such as a(b,'x');c into a tree of ParserObject nodes. Parse runs InnerParser,
 * which splits statements on semicolons. For each parenthesised argument list it finds the
 * matching close with StringOps.FindEndMatch and splits the arguments with
 * GetLiteralsEscapeQuoteDouble. Quoted arguments become literal child nodes and the others are
 * parsed recursively. CheckParser then walks the tree, and Parse returns null if any node was left
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebScrapper.String;

namespace WebScrapper
{
	public class MethodParser
	{
		public List<ParserObject> Parse(string syntax)
		{
			List<ParserObject> results = InnerParser(syntax);

			bool isParsed = CheckParser(results);

			// if everything was not checked out, return nothing...

			if (!isParsed)
				return null;

			return results;
		}

		/// <summary>
		/// Depth-first; returns false at the first node still marked Open, which happens when a '('
		/// has no matching ')' or is the last character.
		/// </summary>
		protected bool CheckParser(List<ParserObject> results)
		{
			foreach (var item in results)
			{
				if (item.Open)
					return false;

				if (item.Childs.Count > 0)
				{
					bool sub = CheckParser(item.Childs);

					if (!sub)
						return sub;
				}
			}

			return true;
		}

		/// <summary>
		/// Example: "a(b,'x');c" yields two nodes: a, with children b and the literal 'x', and c. A
		/// trailing ';' adds an empty node, and spaces are appended to Command untrimmed.
		/// </summary>
		protected List<ParserObject> InnerParser(string syntax)
		{
			List<ParserObject> results = new List<ParserObject>();

			ParserObject current = new ParserObject();

			results.Add(current);

			for (int i = 0; i < syntax.Length; i++)
			{
				char c = syntax[i];

				if (c != '(' && c != ')' && c != ';')
				{
					current.Command += c;
				}
				else if (c == '(')
				{
					current.Open = true;

					if ((i + 1) < syntax.Length)
					{
						// Nested parentheses are counted from just after this one, so for
						// "f(g(x))" this returns 6, the outer ')'; -1 breaks with current still
						// open, so Parse rejects the input.
						int startMatch = StringOps.FindEndMatch(syntax, i + 1, '(', ')');

						if (startMatch == -1)
							break;

						string sub = syntax.Substring(i + 1, startMatch - (i + 1));

						string[] literals = GetLiteralsEscapeQuoteDouble(sub);

						foreach (var literal in literals)
						{
							if (literal.StartsWith("'")
								&& literal.EndsWith("'"))
							{
								var newParserObject = new ParserObject();
								newParserObject.IsLiteral = true;
								newParserObject.Command = literal;
								current.Childs.Add(newParserObject);
							}
							else
							{
								// A non-literal argument can hold its own calls or semicolons, so
								// every node it parses into becomes a child.
								List<ParserObject> childs = InnerParser(literal);
								current.Childs.AddRange(childs);
							}
						}

						// Jumping to the matching ')' stops the argument text from being read
						// again as Command characters.
						i = startMatch;

						if (syntax[i] == ')')
							current.Open = false;
					}
				}
				else if (c == ')')
				{
					current.Open = false;
				}
				else if (c == ';')
				{
					current = new ParserObject();
					results.Add(current);
				}
			}

			return results;
		}

		/// <summary>
		/// Splits on commas outside quotes and parentheses using backslash escapes. A single
		/// backslash is dropped, and an apostrophe after it is kept without opening or closing the
		/// quoted section, so a\'b gives the one piece a'b.
		/// </summary>
		protected string[] GetLiteralsEscapeSlash(string literals)
		{
			List<string> results = new List<string>();

			bool open = false;
			int openCount = 0;
			string current = string.Empty;

			bool first = true;

			for (int i = 0; i < literals.Length; i++)
			{
				char? before = null;
				if (i != 0)
					before = literals[i - 1];

				char c = literals[i];

				if (c == ',' &&
					!open && openCount == 0)
				{
					results.Add(current.Trim());
					current = string.Empty;
				}
				else if (c == '\'' &&
					(before == null || before.Value != '\\'))
				{
					open = !open;
					current += '\'';
				}
				else if (c == '\'' &&
					(before == null || before.Value == '\\' || first))
				{
					current += '\'';
					first = true;
				}
				else if (c == '\\' &&
					(before == null || before.Value != '\\'))
				{
					first = false;
				}
				else if (c == '\\' &&
					(before == null || before.Value == '\\' || !first))
				{
					first = true;
					current += '\\';
				}
				else if (c == '(')
				{
					openCount++;
					current += '(';
				}
				else if (c == ')')
				{
					openCount--;
					current += ')';
				}
				else
				{
					current += c;
				}
			}


			if (!string.IsNullOrEmpty(current))
				results.Add(current.Trim());

			return results.ToArray();
		}

		/// <summary>
		/// Splits on commas outside quotes and parentheses. Inside a quoted piece, a doubled
		/// apostrophe does not close it. Pieces keep their quotes and doubled apostrophes and are
		/// trimmed, so "'it''s', f(a,b)" gives 'it''s' and f(a,b).
		/// </summary>
		public string[] GetLiteralsEscapeQuoteDouble(string literals)
		{
			List<string> results = new List<string>();

			bool open = false;
			int openCount = 0;
			string current = string.Empty;

			int doubleSingleCount = 0;
			// sLast is false only just after the first apostrophe of a doubled pair.
			// doubleSingleCount is 0 right after a quote opens or closes.
			bool sLast = true;

			for (int i = 0; i < literals.Length; i++)
			{
				char? before = null;
				char? after = null;
				if (i != 0)
					before = literals[i - 1];
				if (i != (literals.Length - 1))
					after = literals[i + 1];

				char c = literals[i];

				if (c == ',' &&
					!open && openCount == 0)
				{
					results.Add(current.Trim());
					current = string.Empty;
					sLast = true;
				}
				else if (c == '\'' &&
					!open)
				{
					open = !open;
					current += '\'';
					doubleSingleCount = 0;
				}
				else if (c == '\'' &&
					open != false)
				{
					if (doubleSingleCount == 0)
					{
						// Right after the opening quote, clearing before makes "''" close as an
						// empty literal instead of being read as a doubled pair.
						before = null;
					}

					// look back to see if this is a literal ""
					if (before != null && before.Value == '\'')
					{
						if (sLast)
						{
							open = !open;
							current += '\'';
							sLast = false;
							doubleSingleCount = 0;
						}
						else
						{
							current += '\'';
							sLast = true;
							doubleSingleCount = 1;
						}
					}
					// look ahead
					else if (after != null && after.Value == '\'')
					{
						if (sLast)
						{
							current += '\'';
							sLast = false;
						}
						else
						{
							current += '\'';
							sLast = true;
						}
						doubleSingleCount = 1;
					}
					else
					{
						open = !open;
						current += '\'';
						sLast = true;
						doubleSingleCount = 0;
					}
				}
				else if (c == '(')
				{
					openCount++;
					current += '(';
					sLast = true;
				}
				else if (c == ')')
				{
					openCount--;
					current += ')';
					sLast = true;
				}
				else
				{
					current += c;
					sLast = true;
				}
			}

			// A trailing comma leaves current empty, so no empty last piece is added; empty input
			// gives an empty array.
			if (!string.IsNullOrEmpty(current))
				results.Add(current.Trim());

			return results.ToArray();
		}
	}
}
