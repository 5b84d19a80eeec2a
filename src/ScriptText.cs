/*
 * Holds script text and parses it on first request, then caches the parse tree.
 */
using UnityEngine;
using System.Collections.Generic;
using Brameren;

public class ScriptText : ScriptableObject
{
	public string text;        // the script itself
	private List<ParseNode> _tree;

	public ScriptText()
	{
	}

	public List<ParseNode> GetParseTree()
	{
		// Parsed only once, so later changes to text are not reflected in the tree.
		if (_tree == null)
		{
			_tree = Parse.Tree(text, 0);
		}
		return _tree;
	}
}
