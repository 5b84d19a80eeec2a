/*
 * A game action that raises the named script event on scriptObject and ignores the source and
 * target it is given.
 */
using UnityEngine;

public class InvokeScript : GameAction
{
	public Scriptable scriptObject;
	public string scriptEvent = "OnAction";

	public override void DoAction(Object source, Object target)
	{
		scriptObject.ScriptEvent(scriptEvent);
	}
}
