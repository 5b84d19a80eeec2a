// The host's part, as the engine plays it on a device: it builds the boot scene and the scenes the
// boot path loads (their objects made in code, as the scene files hold them), starts the game-server
// stand-in on loopback, points the messenger at it and steps frames, in real time because socket
// replies arrive on other threads, until the Director has finished the boot (tuning synced, game data
// and tables loaded, the player's profile initialised, the front end's core ready), then about a
// second more so that the boot's next lines run, or until a script raises an exception or a limit
// passes. It prints the log as it goes and ends by itself with what it reached. The flow stays in the
// title state: the title screen's script is not in the project, so none of its notes are raised.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Brameren;
using DALBEVEL;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
	static T Child<T>(GameObject parent, string name) where T : Component
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		return go.AddComponent<T>();
	}

	static void Main()
	{
		Host.LogToConsole = true;
		ServerMessenger.serverAddress = GameServer.Start();
		ServerMessenger.serverForPublicIp = ServerMessenger.serverAddress.Replace("ws://", "http://");
		Register();
		SceneManager.LoadScene("boot");
		var clock = Stopwatch.StartNew();
		Func<bool> step = () => {
			Thread.Sleep((int)(Host.FrameStep * 1000f));
			return Host.Exceptions.Count > 0 || clock.Elapsed.TotalSeconds > 60;
		};
		Host.RunUntil(() => step() || BootFinished(), 900);
		int end = Time.frameCount + FramesPastBoot;
		Host.RunUntil(() => step() || Time.frameCount >= end, 900);
		GameServer.Stop();
		Console.WriteLine(Reached());
	}

	// About a second more after BootFinished() holds, so that the boot's next lines have run.
	public static readonly int FramesPastBoot = (int)(1f / Host.FrameStep);

	// The Director has finished the boot: its flow state entered, the tuning synced into the game
	// data, the tables loaded, the player's profile initialised and the front end's core ready.
	public static bool BootFinished()
	{
		return Director.instance && Director.instance.feState && GameData.Instance && GameData.Instance.Ready
			&& Constants.loaded && PlayerProfile.initialized && Core.instance && Core.instance.ready;
	}

	// A boot that raised an exception did not finish; the exceptions follow the line.
	public static string Reached()
	{
		bool finished = BootFinished() && Host.Exceptions.Count == 0;
		return (finished ? "The boot finished" : "The boot did not finish") + " at frame " + Time.frameCount
			+ ": flow state " + (Director.instance && Director.instance.feState ? "'" + Director.instance.feState.name + "'" : "none")
			+ ", player " + (PlayerProfile.initialized ? Dataset.userUniqueId + " '" + PlayerProfile.instance.nick + "'" : "not initialised")
			+ ", " + Host.LoadedTextAssets.Count + " tables loaded"
			+ (Host.Exceptions.Count > 0 ? "\n" + string.Join("\n", Host.Exceptions) : "");
	}

	// Every text table the data holds: the text bible's chapters.
	public static string[] TextTables()
	{
		return Array.ConvertAll(Array.FindAll(Directory.GetFiles(Host.ResourcesPath, "*.csv"), f => File.ReadAllText(f).StartsWith("key,text")), Path.GetFileNameWithoutExtension);
	}

	// The prefabs and the scenes of the boot path, as the host builds them when the game loads them.
	public static void Register()
	{
		// Prefabs: the services (messenger, Meta with its datasets, analytics, frame counter, text),
		// the game data with the player's profile, and the audio controller the flow loads by name.
		Host.RegisterResource("services", () => {
			var go = new GameObject("services");
			var messenger = go.AddComponent<ServerMessenger>();
			var meta = go.AddComponent<Meta>();
			foreach (string model in new[] { "tuning", "user", "clan", "houseads", "party" }) {
				var data = Child<Dataset>(go, model);
				data.model = model;
				data.messenger = messenger;
				if (model == "tuning") {
					meta.tuningData = data;
					data.uniqueId = "tuning";
				}
			}
			go.AddComponent<MetaAnalytics>();
			go.AddComponent<MeasureFPS>();
			var bible = go.AddComponent<TextBible>();
			bible.chapters = TextTables();
			bible._supportedCultures = new[] { "en-GB" };
			return go;
		});
		Host.RegisterResource("gamedata", () => {
			var go = new GameObject("gamedata");
			go.AddComponent<GameData>();
			go.AddComponent<PlayerProfile>().enabled = false;
			go.AddComponent<Brameren.IAP>();
			return go;
		});
		Host.RegisterResource("AudioController", () => {
			var audio = new GameObject("AudioController").AddComponent<AudioController>();
			audio.musicList = ScriptableObject.CreateInstance<MusicList>();
			return audio.gameObject;
		});

		Host.RegisterScene("boot", () => {
			var go = new GameObject("boot");
			go.SetActive(false);
			var boot = go.AddComponent<AndroidBoot>();
			boot._servicesPrefab = Resources.Load<GameObject>("services");
			boot._downloads = go.AddComponent<DownloadHelper>();
			boot._initialScreen = new GameObject("initial");
			boot._downloadScreen = new GameObject("download");
			boot._errorScreen = new GameObject("error");
			boot._dlPercentage = Child<Text>(boot._downloadScreen, "percentage");
			go.SetActive(true);
		});

		// The Director with its cameras and briefcase, and the flow's definition with the state a
		// fresh boot enters. The title screen's script (it raises SplashVisible and TitlesCompleted)
		// is not in the project, so the title state has no screen scene here.
		Host.RegisterScene("bank", () => {
			var defs = ScriptableObject.CreateInstance<Definition>();
			defs._titleScreen = ScriptableObject.CreateInstance<FlowState>();
			defs._titleScreen.name = "title";
			var go = new GameObject("director");
			go.SetActive(false);
			var director = go.AddComponent<Director>();
			director._servicesPrefab = Resources.Load<GameObject>("services");
			director._gameDataPrefab = Resources.Load<GameObject>("gamedata");
			director._feDefinition = defs;
			director._videoMain = Child<Camera>(go, "video main").gameObject.AddComponent<Cameraman>();
			director._videoMain._compositionMaterial = new Material((Shader)null);
			director._compositing = Child<Camera>(go, "compositing").gameObject.AddComponent<CompositingCamera>();
			director._compositing._cameraman = director._videoMain;
			director._gachaBriefcase = Child<Animator>(go, "briefcase").gameObject.AddComponent<GachaBriefcase>();
			director._gachaBriefcase.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
			director._gachaBriefcase._apparatus = new GameObject("apparatus");
			director._camDataPostTitles = Child<CameraData>(go, "post titles");
			go.SetActive(true);
		});

		// The front end's core: its matchmaking, its dialogs, hidden until shown, and the fader camera.
		Host.RegisterScene("fecore", () => {
			var go = new GameObject("fecore");
			go.SetActive(false);
			var core = go.AddComponent<Core>();
			core._matchmaking = Child<Matchmaking>(go, "matchmaking");
			core._debugUI = Child<Canvas>(go, "debug").gameObject;
			core._modal = Child<ModalDialog>(go, "modal");
			core._modal.gameObject.SetActive(false);
			core._modalSmall = Child<ModalDialog>(go, "modal small");
			core._modalSmall.gameObject.SetActive(false);
			core._feFader = Child<Camera>(go, "fader");
			core._fadeMaterial = new Material((Shader)null);
			go.SetActive(true);
		});
	}
}
