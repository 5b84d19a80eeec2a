/// <summary>
/// How a sniper bot aims and shoots. Times are in seconds; each min/max pair bounds a uniform
/// random pick that SniperBot rolls again each time.
/// </summary>
public class SniperBotDef : Constants.BotDef
{
	// Specific
	public int rank;
	public SniperBot.TargetPriority priority = SniperBot.TargetPriority.Closest;
	public float minRetargetTime = 1.0f;
	public float maxRetargetTime = 3.0f;
	public float minSwitchByLookingAngle = 0.9f;
	public float minLookAtRotationRate = 1.0f;
	public float maxLookAtRotationRate = 2.0f;
	public float minShootDOTAccuracy = 0.99f;
	public float minShootTime = 1.0f;
	public float maxShootTime = 3.0f;
	public float shotHaze = 0.0f;
	public float trapAggression = 0.0f;
	public float scopeAggression = 0.0f;
	public float ammoAggression = 0.0f;

	public override void Load (Brameren.ParseCsv csv)
	{
		base.Load (csv);

		// Each header names one field; every case consumes exactly one cell.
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
			case "min level":
				csv.Read(ref this.minLevel);
				break;
			case "max level":
				csv.Read(ref this.maxLevel);
				break;
			case "priority":
				// Enum.Parse throws if the text is not a TargetPriority name.
				this.priority = (SniperBot.TargetPriority)System.Enum.Parse(typeof(SniperBot.TargetPriority), csv.ReadString());
				break;
			case "min retarget sec":
				csv.Read(ref this.minRetargetTime);
				break;
			case "max retarget sec":
				csv.Read(ref this.maxRetargetTime);
				break;
			case "switch look dot":
				csv.Read(ref this.minSwitchByLookingAngle);
				break;
			case "min look rate":
				csv.Read(ref this.minLookAtRotationRate);
				break;
			case "max look rate":
				csv.Read(ref this.maxLookAtRotationRate);
				break;
			case "shoot dot":
				csv.Read(ref this.minShootDOTAccuracy);
				break;
			case "min shoot sec":
				csv.Read(ref this.minShootTime);
				break;
			case "max shoot sec":
				csv.Read(ref this.maxShootTime);
				break;
			case "shot haze":
				csv.Read(ref this.shotHaze);
				break;
			case "trap agg":
				csv.Read(ref this.trapAggression);
				break;
			case "scope agg":
				csv.Read(ref this.scopeAggression);
				break;
			case "ammo agg":
				csv.Read(ref this.ammoAggression);
				break;
			default:
				// Unknown headers are logged and their cell skipped, so loading continues.
				Brameren.Debug.LogErrorf ("Unknown csv: {0}", param);
				csv.Skip();
				break;
			}
		});
	}
}
