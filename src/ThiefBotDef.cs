/*
 * Holds a thief bot's tuning values and fills them from CSV after the base BotDef load. Each
 * parameter name decides which field receives the next value. Values for "disabled" and "gadget
 * quality prob" are read past without being stored, and unknown names are logged.
 */
using UnityEngine;
using Brameren;

public class ThiefBotDef : Constants.BotDef 
{
	// Specific
	public int rank;
	public float tauntAggression = 1.0f;
    public float minTauntSeconds = 0.0f;
	public float maxTauntSeconds = 3.0f;
	public float runAggression = 1.0f;
	public float slideAggression = 1.0f;
	public float dodgeAggression = 1.0f;
	public float sprintAggression = 1.0f;
	public float tipToeAggression = 1.0f;
	public float destinationFuzz = 0.0f;
	public float slowGadgetTimePressureMult = 5f;
	/// <summary>
	/// Aggression per gadget category, indexed 0 to 6 in the order stamina, health, disguise,
	/// distract, drop, trap, other, as filled in Load.
	/// </summary>
	public float[] gadgetAggression = new float[7];

	public override void Load (Brameren.ParseCsv csv)
	{
		base.Load (csv);

		// The delegate is handed each parameter name, and every case either reads or skips the
		// value that follows it.
		csv.ReadAll (delegate(string param) {
			switch (param) {
			case "disabled":
				csv.Skip();
				break;
			case "id":
				csv.Read(ref this.id);
				break;
			case "rank":
				csv.Read(ref this.rank);
				break;
			case "taunt agg":
				csv.Read(ref this.tauntAggression);
				break;
			case "min taunt sec":
				csv.Read(ref this.minTauntSeconds);
				break;
			case "max taunt sec":
				csv.Read(ref this.maxTauntSeconds);
				break;
			case "run agg":
				csv.Read(ref this.runAggression);
				break;
			case "slide agg":
				csv.Read(ref this.slideAggression);
				break;
			case "dodge agg":
				csv.Read(ref this.dodgeAggression);
				break;
			case "sprint agg":
				csv.Read(ref this.sprintAggression);
				break;
			case "tiptoe agg":
				csv.Read(ref this.tipToeAggression);
				break;
			case "dest fuzz":
				csv.Read(ref this.destinationFuzz);
				break;
			case "min level":
				csv.Read(ref this.minLevel);
				break;
			case "max level":
				csv.Read(ref this.maxLevel);
				break;
			case "sgtp mult":
				csv.Read(ref this.slowGadgetTimePressureMult);
				break;
			case "gadget quality prob":
				csv.Skip();
				break;
			case "stamina agg":
				csv.Read(ref this.gadgetAggression[0]);
				break;
			case "health agg":
				csv.Read(ref this.gadgetAggression[1]);
				break;
			case "disguise agg":
				csv.Read(ref this.gadgetAggression[2]);
				break;
			case "distract agg":
				csv.Read(ref this.gadgetAggression[3]);
				break;
			case "drop agg":
				csv.Read(ref this.gadgetAggression[4]);
				break;
			case "trap agg":
				csv.Read(ref this.gadgetAggression[5]);
				break;
			case "other agg":
				csv.Read(ref this.gadgetAggression[6]);
				break;
			// Skipping after logging consumes the unknown parameter's value, so the next name is
			// read from the right place.
			default:
				Brameren.Debug.LogErrorf ("Unknown csv: {0}", param);
				csv.Skip();
				break;
			}
		});
	}
}
