/*
 * Runs a small per-object script language on a Unity object. The script's parse tree is evaluated
 * once at Awake to define variables and handler blocks. After that, Unity callbacks, network RPCs
 * and signals run the handler block stored under a matching name. Evaluation is a stack machine:
 * Step reads one node and folds any trailing infix operators, Invoke executes named built-ins, and
 * Run walks a node list while leaving exactly one result on the stack. Event handlers share one
 * context, while blocks started as coroutines get their own context, so waits and fades can yield
 * across frames. Collision and trigger callbacks are counted per root object, filtered by a layer
 * mask, and can be suppressed when collisions are replicated over the network.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

using Brameren;

[SelectionBase]
public class Scriptable : GameAgent, Signals {
	/// <summary>
	/// Bit flags, one per handler name. At Awake a flag is set for each name the script defines, so
	/// callbacks with no handler skip the interpreter.
	/// </summary>
	[Flags]
	private enum Messages {
		OnEnable					= 1 << 0,
		OnBecameInvisible			= 1 << 1,
		OnBecameVisible				= 1 << 2,
		OnCollisionEnter			= 1 << 3,
		OnCollisionExit				= 1 << 4,
		OnTriggerEnter				= 1 << 5,
		OnTriggerExit				= 1 << 6,
		OnDisable					= 1 << 7,
		OnAreaTriggerEnter			= 1 << 8,
		OnAreaTriggerExit			= 1 << 9,
	}

	/// <summary>
	/// Shared boxed longs for true and false results, so truth values reuse two boxes instead of
	/// boxing a new long each time.
	/// </summary>
	private static readonly object kZero = 0L;
	private static readonly object kOne = 1L;

	[Tooltip("Auto-activate when the level starts")]
	public bool autoActivate = true;
	[Tooltip("Does this script use the NavMeshAgent component?")]
	public bool useNavMeshAgent;
	[Tooltip("Does this script use the Animator component?")]
	public bool useAnimator = true;
	[Tooltip("Does this script use any AudioSource components?")]
	public bool useAudioSources = true;
	[Tooltip("Deprecated, use foley sounds instead")]
	public AudioClip[] audioClips;
	[Tooltip("Any foley sounds this script uses")]
	public FoleySound[] sounds;
	[Tooltip("Any spot effect this script uses")]
	public GameAgent spotEffect;
	public GameAgent[] auxSpotEffects;
	[Tooltip("Links to any other objects used in this script")]
	public GameObject[] links;
	[Tooltip("Deprecated, use a ScriptText asset instead")]
	public string script;
	[Tooltip("The ScriptText asset used by this object")]
	public ScriptText text;

	[HideInInspector]
	public Animator animator;
	[HideInInspector]
	public NavMeshAgent navMeshAgent;
	[HideInInspector]
	public AudioSource[] audioSources;

	/// <summary>
	/// Multiplier on Time.deltaTime for WaitForSeconds, FadeLayerWeight and FadeSound inside
	/// coroutines; 0.5 makes a 2-second wait take 4 real seconds.
	/// </summary>
	internal float timeScale = 1;

	/// <summary>
	/// True when there is no PhotonView or this client owns it; Invoke and Invoke1 only forward
	/// events to scripts where this holds.
	/// </summary>
	public bool isLocal {
		get {
			PhotonView ownerView = this.photonView;
			return ownerView == null || ownerView.isMine;
		}
	}

	public short netID { get; private set; }

	/// <summary>
	/// Fills component references only for the features the flags enable, keeping any already
	/// assigned. Audio sources are collected from this object only when the array is empty.
	/// </summary>
	private void SetUsedComponents() {
		if (useAnimator && animator == null) {
			animator = GetComponent<Animator>();
		}
		if (useNavMeshAgent && navMeshAgent == null) {
			navMeshAgent = GetComponent<NavMeshAgent>();
		}
		if (useAudioSources) {
			if (audioSources == null || audioSources.Length == 0) {
				audioSources = GetComponents<AudioSource>();
			}
		}
	}
		
	/// <summary>
	/// Pool of idle audio sources handed out by PlaySound and LoopSound and returned by StopSound;
	/// refilled from audioSources on each late enable.
	/// </summary>
	internal Stack<AudioSource> availSources;
	/// <summary>
	/// Objects whose events are ignored: Run(name) skips any handler while the current other object
	/// is in this set.
	/// </summary>
	internal HashSet<GameObject> mutes;
	/// <summary>
	/// Per-root-object counts of touching colliders, so an object with several colliders fires
	/// OnCollisionEnter once on the first contact and OnCollisionExit once on the last.
	/// </summary>
	internal Dictionary<GameObject, int> contacts;
	/// <summary>
	/// Same per-root counting for trigger colliders.
	/// </summary>
	internal Dictionary<GameObject, int> triggers;
	/// <summary>
	/// Stack of other objects. Handlers read the top through the other symbol, and each callback
	/// pushes before running and pops after, so a nested event restores the outer one.
	/// </summary>
	internal Stack<GameObject> others;
	/// <summary>
	/// Script variables and handler blocks by name. Let writes here, unknown symbols read here, and
	/// the RPC and signal entry points store their argument under value before running a handler.
	/// </summary>
	internal Dictionary<string, ParseNode> vars;

	/// <summary>
	/// Evaluation state: an operand stack, the node list being walked with the index of the next
	/// node, and a pending latent operation. It is a struct passed by ref, so Run can swap nodes
	/// and index and restore them without allocating.
	/// </summary>
	private struct Context {
		/// <summary>
		/// Gives each context a distinct id in creation order.
		/// </summary>
		private static int idCount;
		public int id;
		public Stack<ParseNode> stack;
		public List<ParseNode> nodes;
		public int index;
		public LatentOp op;
		public Context(List<ParseNode> n) {
			id = idCount++;
			stack = new Stack<ParseNode>();
			nodes = n;
			index = 0;
			op = LatentOp.None;
		}
	}

	/// <summary>
	/// Shared context for Awake and every event handler; coroutine blocks never use it.
	/// </summary>
	private Context _cx;

	/// <summary>
	/// Set by Invoke when a built-in must wait. Only RunCo reads it, after the top-level expression
	/// holding it finishes, so in event handlers these built-ins evaluate their arguments but do
	/// not wait.
	/// </summary>
	private enum LatentOp {
		None,
		Yield,
		WaitTime,
		WaitState,
		WaitStateEnd,
		FadeLayerWeight,
		WaitDestination,
		WaitSound,
		FadeSound,
		WaitForGamePlay,
	}

	/// <summary>
	/// Enum.GetNames and Enum.GetValues both return entries ordered by value, so index i of each
	/// refers to the same flag.
	/// </summary>
	private static readonly string[] msgNames;
	private static readonly Array msgValues;
	/// <summary>
	/// Handlers the script defines, and handlers suppressed by UseReplicatedCollision. A callback
	/// runs its handler only when its flag is in _messages &amp; ~_filters.
	/// </summary>
	private Messages _messages;
	private Messages _filters;
	/// <summary>
	/// Layers whose objects count for collision, trigger, overlap and disable-time exit events; all
	/// layers until the script sets LayerMask.
	/// </summary>
	private int _layerMask;
	/// <summary>
	/// Trigger entries allowed per activation; 0 means no limit.
	/// </summary>
	private int _triggerLimit;
	private int _triggerCount;

	static Scriptable() {
		msgNames = Enum.GetNames(typeof(Messages));
		msgValues = Enum.GetValues(typeof(Messages));
		SignalGrid.WarmUp<Scriptable>();
	}

	/// <summary>
	/// Prepares components and the audio pool, then runs the whole script once in the shared
	/// context so its Let statements fill vars. Afterwards each handler name present in vars sets
	/// its flag.
	/// </summary>
	protected void Awake() {
		SetUsedComponents();
		if (useAudioSources) {
			availSources = new Stack<AudioSource>(audioSources);
		}
		if (vars == null) {
			vars = new Dictionary<string, ParseNode>();
		}
		// A null node list is fine here because Run swaps in the parse tree and restores null
		// afterwards.
		_cx = new Context(null);
		_layerMask = ~0;
		// A ScriptText asset takes priority over the inline script string.
		List<ParseNode> n = (text != null) ? text.GetParseTree() : Parse.Tree(script);
		Run(ref _cx, n);
		// Discards the one result Run always leaves, so the shared stack starts empty for later
		// events.
		_cx.stack.Pop();
		for (int i = 0, e = msgNames.Length; i != e; i++) {
			if (vars.ContainsKey(msgNames[i])) {
				_messages |= (Messages) msgValues.GetValue(i);
			}
		}
	}

	/// <summary>
	/// Bit 1 is set by OnEnable and bit 2 by Start. OnLateEnable runs the first time both are set:
	/// on the first activation that happens in Start, and afterwards in every OnEnable, since bit 2
	/// stays set.
	/// </summary>
	protected byte startMask = 0;

	protected void OnEnable() {
		if ((startMask |= 1) == 3) {
			OnLateEnable();
		}
	}

	protected void Start() {
		if ((startMask |= 2) == 3) {
			OnLateEnable();
		}
	}

	/// <summary>
	/// Resets per-activation state and then runs the OnEnable handler, so the handler sees an empty
	/// audio pool refilled and no stale others or mutes.
	/// </summary>
	protected void OnLateEnable() {
		unsafe {
			// When the agent parameter block is present with its 4 bit set, the int stored eight
			// bytes in becomes netID and the object registers with SignalGrid. OnDisable undoes
			// this when netID is non-zero.
			if (agentParam != null && ((*agentParam & 4) != 0)) {
				netID = (short) *(int*) ((byte*) agentParam + 8);
				SignalGrid.Add(this);
			}
		}
		// Refills the pool from every source, so sources still held by unstopped sounds become
		// available again.
		if (useAudioSources) {
			availSources.Clear();
			for (int i = 0, e = audioSources.Length; i != e; i++) {
				availSources.Push(audioSources[i]);
			}
		}
		// Trigger-limit counting restarts on each activation.
		_triggerCount = 0;
		if (mutes != null) {
			mutes.Clear();
		}
		if (others != null) {
			others.Clear();
		}
		if ((_messages & ~_filters & Messages.OnEnable) != 0) {
			Run(ref _cx, "OnEnable");
		}
	}

	/// <summary>
	/// Runs the OnDisable handler first, then fires exit handlers for everything still touching so
	/// scripts see contacts end, and clears the counts.
	/// </summary>
	protected void OnDisable() {
		if (netID != 0) {
			SignalGrid.Remove(this);
			netID = 0;
		}
		if ((_messages & ~_filters & Messages.OnDisable) != 0) {
			Run(ref _cx, "OnDisable");
		}
		ClearColliderRefs(contacts, Messages.OnCollisionExit, "OnCollisionExit");
		ClearColliderRefs(triggers, Messages.OnTriggerExit, "OnTriggerExit");
	}

	protected void OnBecameInvisible() {
		if ((_messages & ~_filters & Messages.OnBecameInvisible) != 0) {
			Run(ref _cx, "OnBecameInvisible");
		}
	}

	protected void OnBecameVisible() {
		if ((_messages & ~_filters & Messages.OnBecameVisible) != 0) {
			Run(ref _cx, "OnBecameVisible");
		}
	}

	/// <summary>
	/// Keeps only the low 8 bits of the data, so 300 arrives as 44; the handler reads it as value.
	/// Returns early if Awake has not created vars.
	/// </summary>
	public void OnSignal(int data) {
		if (vars == null) {
			return;
		}
		vars["value"] = new ParseNode { token = ParseToken.Int, value = (long) (data & 0xff) };
		Run(ref _cx, "OnSignal");
	}

	/// <summary>
	/// Area trigger events bypass the layer mask and reference counting used by the collision and
	/// trigger callbacks.
	/// </summary>
	public override void OnAreaTriggerEnter(GameObject other) {
		if ((_messages & ~_filters & Messages.OnAreaTriggerEnter) != 0) {
			PushOther(other);
			Run(ref _cx, "OnAreaTriggerEnter");
			PopOther();
		}
	}

	public override void OnAreaTriggerExit(GameObject other) {
		if ((_messages & ~_filters & Messages.OnAreaTriggerExit) != 0) {
			PushOther(other);
			Run(ref _cx, "OnAreaTriggerExit");
			PopOther();
		}
	}

	/// <summary>
	/// When on, local collision and trigger callbacks do nothing and OverlappingGameObjects returns
	/// an empty set. Turning it off restores them; counts recorded earlier are left as they were.
	/// </summary>
	public void UseReplicatedCollision(bool use) {
		if (use) {
			_filters |= Messages.OnCollisionEnter | Messages.OnCollisionExit;
			_filters |= Messages.OnTriggerEnter | Messages.OnTriggerExit;
		} else {
			_filters &= ~(Messages.OnCollisionEnter | Messages.OnCollisionExit);
			_filters &= ~(Messages.OnTriggerEnter | Messages.OnTriggerExit);
		}
	}

	public void PushOther(GameObject o) {
		if (others == null) {
			others = new Stack<GameObject>();
		}
		others.Push(o);
	}

	public void PopOther() {
		others.Pop();
	}

	/// <summary>
	/// Returns the distinct root objects within radius of this transform on the masked layers, so
	/// two colliders of one root yield one entry. The set is empty while replicated triggers are
	/// on.
	/// </summary>
	public HashSet<GameObject> OverlappingGameObjects(float radius) {
		HashSet<GameObject> set = new HashSet<GameObject>();
		if ((_filters & Messages.OnTriggerEnter) == 0) {
			Collider[] colliders = Physics.OverlapSphere(transform.position, radius, _layerMask);
			for (int i = 0, e = colliders.Length; i != e; i++) {
				set.Add(EffectorAux.GetRootEffector(colliders[i]));
			}
		}
		return set;
	}

	/// <summary>
	/// Returns the dictionary, created on first use, so the caller stores it back. Counting happens
	/// whenever either handler is defined, so exits pair up correctly. Example: two colliders of
	/// one root enter; the first finds no entry, runs OnCollisionEnter and stores 1; the second
	/// finds 1, skips the handler and stores 2.
	/// </summary>
	private Dictionary<GameObject, int> AddColliderRef(Dictionary<GameObject, int> refs, Collider c, Messages enter, Messages exit, string fn, object relativeVelocity) {
		int count = 0;
		if ((_messages & ~_filters & (enter | exit)) != 0) {
			PushOther(EffectorAux.GetRootEffector(c));
			if (refs == null) {
				refs = new Dictionary<GameObject, int>();
			}
			if (!refs.TryGetValue(others.Peek(), out count) || count == 0) {
				if ((_messages & ~_filters & enter) != 0) {
					// Only collisions pass a relative velocity; it is stored as a float variable
					// before the handler runs.
					if (relativeVelocity != null) {
						vars["relativeVelocity"] = new ParseNode { token = ParseToken.Float, value = Convert.ToDouble(relativeVelocity) };
					}
					Run(ref _cx, fn);
				}
			}
			// Peeks again after the handler has pushed and popped others of its own; the top is
			// still this collider's root.
			refs[others.Peek()] = count + 1;
			PopOther();
		}
		return refs;
	}

	/// <summary>
	/// Decrements the root's count and runs the exit handler only when the count falls from 1, or
	/// when the object had no entry. Continuing the example, the first exit turns 2 into 1
	/// silently; the second removes the entry and runs OnCollisionExit.
	/// </summary>
	private Dictionary<GameObject, int> RemoveColliderRef(Dictionary<GameObject, int> refs, Collider c, Messages enter, Messages exit, string fn) {
		int count = 0;
		if ((_messages & ~_filters & (enter | exit)) != 0) {
			PushOther(EffectorAux.GetRootEffector(c));
			if (refs.TryGetValue(others.Peek(), out count) && count > 1) {
				refs[others.Peek()] = count - 1;
			} else {
				if (count <= 1) {
					refs.Remove(others.Peek());
				}
				if ((_messages & ~_filters & exit) != 0) {
					Run(ref _cx, fn);
				}
			}
			PopOther();
		}
		return refs;
	}

	/// <summary>
	/// Runs the exit handler once per tracked object whose layer is still in the mask, regardless
	/// of its count. The counts are cleared even when no exit handler is defined.
	/// </summary>
	private void ClearColliderRefs(Dictionary<GameObject, int> refs, Messages exit, string fn) {
		if (refs != null) {
			if ((_messages & ~_filters & exit) != 0) {
				Dictionary<GameObject, int>.Enumerator e = refs.GetEnumerator();
				while (e.MoveNext()) {
					if ((_layerMask & (1 << e.Current.Key.layer)) != 0) {
						PushOther(e.Current.Key);
						Run(ref _cx, fn);
						PopOther();
					}
				}
			}
			refs.Clear();
		}
	}

	/// <summary>
	/// The layer test uses the other collider's object. The magnitude is passed boxed and converted
	/// to a double in AddColliderRef.
	/// </summary>
	protected void OnCollisionEnter(Collision c) {
		if ((_layerMask & (1 << c.gameObject.layer)) != 0) {
			contacts = AddColliderRef(contacts, c.collider, Messages.OnCollisionEnter, Messages.OnCollisionExit, "OnCollisionEnter", c.relativeVelocity.magnitude);
		}
	}

	protected void OnCollisionExit(Collision c) {
		if ((_layerMask & (1 << c.gameObject.layer)) != 0) {
			contacts = RemoveColliderRef(contacts, c.collider, Messages.OnCollisionEnter, Messages.OnCollisionExit, "OnCollisionExit");
		}
	}

	protected void OnTriggerEnter(Collider c) {
		if ((_layerMask & (1 << c.gameObject.layer)) != 0) {
			// Every accepted trigger collider counts toward the limit, even a second collider of
			// an already tracked object. With a limit of 2, a third entry is ignored until the
			// next activation.
			if (_triggerLimit == 0 || _triggerCount < _triggerLimit) {
				_triggerCount++;
				triggers = AddColliderRef(triggers, c, Messages.OnTriggerEnter, Messages.OnTriggerExit, "OnTriggerEnter", null);
			}
		}
	}

	protected void OnTriggerExit(Collider c) {
		if ((_layerMask & (1 << c.gameObject.layer)) != 0) {
			triggers = RemoveColliderRef(triggers, c, Messages.OnTriggerEnter, Messages.OnTriggerExit, "OnTriggerExit");
		}
	}

	/// <summary>
	/// RPC target that runs the named handler on this client; names not in vars are ignored by Run.
	/// </summary>
	[PunRPC]
	protected void rpcScriptEvent(string name) {
		Run(ref _cx, name);
	}

	/// <summary>
	/// Stores the argument as the integer variable value before running. The float and string
	/// versions differ only in the token type.
	/// </summary>
	[PunRPC]
	protected void rpcScriptEventInt(string name, int value) {
		if (vars == null) {
			return;
		}
		vars["value"] = new ParseNode { token = ParseToken.Int, value = (long) value };
		Run(ref _cx, name);
	}

	[PunRPC]
	protected void rpcScriptEventFloat(string name, float value) {
		if (vars == null) {
			return;
		}
		vars["value"] = new ParseNode { token = ParseToken.Float, value = (double) value };
		Run(ref _cx, name);
	}

	[PunRPC]
	protected void rpcScriptEventString(string name, string value) {
		if (vars == null) {
			return;
		}
		vars["value"] = new ParseNode { token = ParseToken.Str, value = value };
		Run(ref _cx, name);
	}

	/// <summary>
	/// Over the network the RPC is only sent when this client's vars define the name, and it goes
	/// to every client including this one. Without a PhotonView the handler runs directly.
	/// </summary>
	public void ScriptEvent(string name) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEvent", PhotonTargets.All, name);
			}
		} else {
			rpcScriptEvent(name);
		}
	}

	/// <summary>
	/// Targets the master client for scene-owned views and the owner otherwise, so a single client
	/// runs the handler.
	/// </summary>
	public void ScriptEventOnOwner(string name) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEvent", photonView.isSceneView ? PhotonNetwork.masterClient : photonView.owner, name);
			}
		} else {
			rpcScriptEvent(name);
		}
	}

	public void ScriptEventInt(string name, int value) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEventInt", PhotonTargets.All, name, value);
			}
		} else {
			rpcScriptEventInt(name, value);
		}
	}

	public void ScriptEventIntOnOwner(string name, int value) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEventInt", photonView.isSceneView ? PhotonNetwork.masterClient : photonView.owner, name, value);
			}
		} else {
			rpcScriptEventInt(name, value);
		}
	}

	public void ScriptEventFloat(string name, float value) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEventFloat", PhotonTargets.All, name, value);
			}
		} else {
			rpcScriptEventFloat(name, value);
		}
	}

	public void ScriptEventFloatOnOwner(string name, float value) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEventFloat", photonView.isSceneView ? PhotonNetwork.masterClient : photonView.owner, name, value);
			}
		} else {
			rpcScriptEventFloat(name, value);
		}
	}

	public void ScriptEventString(string name, string value) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEventString", PhotonTargets.All, name, value);
			}
		} else {
			rpcScriptEventString(name, value);
		}
	}

	public void ScriptEventStringOnOwner(string name, string value) {
		if (photonView != null) {
			if (vars != null && vars.ContainsKey(name)) {
				photonView.RPC("rpcScriptEventString", photonView.isSceneView ? PhotonNetwork.masterClient : photonView.owner, name, value);
			}
		} else {
			rpcScriptEventString(name, value);
		}
	}

	/// <summary>
	/// Executes one named symbol. Each case consumes its arguments by calling Step once per
	/// argument and leaves exactly one result on the stack. Cases that Peek keep their last
	/// argument as the result instead of pushing a new one.
	/// </summary>
	private void Invoke(ref Context cx, string s) {
		ParseNode v, x, y;
		switch (s) {
		case "self":
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = gameObject });
			break;
		// Parent and root push null when the transform is missing.
		case "parent": {
			Transform t = transform.parent;
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = t ? t.gameObject : null });
			break;
		}
		case "root": {
			Transform t = transform.root;
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = t ? t.gameObject : null });
			break;
		}
		// Null when no event has ever pushed an other object.
		case "other":
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = others == null ? null : others.Peek() });
			break;
		case "none":
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		case "collider":
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = GetComponent<Collider>() });
			break;
		case "particleSystem":
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = GetComponent<ParticleSystem>() });
			break;
		case "renderer":
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = GetComponent<Renderer>() });
			break;
		// Truth values are the longs 1 and 0.
		case "true":
		case "yes":
			cx.stack.Push(new ParseNode { token = ParseToken.Int, value = kOne });
			break;
		case "false":
		case "no":
			cx.stack.Push(new ParseNode { token = ParseToken.Int, value = kZero });
			break;
		// Evaluates its argument and keeps it as the result.
		case "Print":
			Step(ref cx);
			x = cx.stack.Peek();
			break;
		case "RandomValue":
			cx.stack.Push(new ParseNode { token = ParseToken.Float, value = (double) UnityEngine.Random.value });
			break;
		// Uses Unity's integer Random.Range, whose upper bound is excluded, so RandomRange 1 4
		// yields 1, 2 or 3.
		case "RandomRange":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) UnityEngine.Random.Range((int) (long) x.value, (int) (long) y.value) });
			break;
		// Runs a block value in the current context; the block's last result becomes the result.
		case "Do":
			Step(ref cx);
			x = cx.stack.Pop();
			Run(ref cx, (List<ParseNode>) x.value);
			break;
		// Zero gives 1 and any other integer gives 0; the argument must be an integer.
		case "Not":
			Step(ref cx);
			x = cx.stack.Pop();
			cx.stack.Push(new ParseNode { token = ParseToken.Int, value = ((long) x.value) == 0L ? kOne : kZero });
			break;
		// The block runs only when the condition is exactly 1, so 2 counts as false here. The
		// result is always null.
		case "If":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			if ((long) x.value == 1L) {
				Run(ref cx, (List<ParseNode>) y.value);
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// Two integers give an integer; any float operand gives a float, so Min 3 2.5 yields 2.5.
		case "Min":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
				cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) Mathf.Min((int) (long) x.value, (int) (long) y.value) });
			} else {
				cx.stack.Push(new ParseNode { token = ParseToken.Float, value = (double) (x.token == ParseToken.Int ? Mathf.Min((long) x.value, (float) (double) y.value) : (y.token == ParseToken.Int ? Mathf.Min((float) (double) x.value, (long) y.value) : Mathf.Min((float) (double) x.value, (float) (double) y.value))) });
			}
			break;
		case "Max":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
				cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) Mathf.Max((int) (long) x.value, (int) (long) y.value) });
			} else {
				cx.stack.Push(new ParseNode { token = ParseToken.Float, value = (double) (x.token == ParseToken.Int ? Mathf.Max((long) x.value, (float) (double) y.value) : (y.token == ParseToken.Int ? Mathf.Max((float) (double) x.value, (long) y.value) : Mathf.Max((float) (double) x.value, (float) (double) y.value))) });
			}
			break;
		// Indexes links; an index at or past the end gives null.
		case "GetLink":
		case "Link":
			Step(ref cx);
			x = cx.stack.Pop();
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = ((long) x.value) >= links.Length ? null : links[(long) x.value] });
			break;
		case "LinkCount":
			cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) links.Length });
			break;
		// Only the owning client, or the script authority when there is no PhotonView, raises the
		// signal. With a netID the value is packed above it: value 5 and netID 12 give (5 << 16) |
		// 12 = 327692. Without a netID, OnSignal runs here directly.
		case "Signal":
			Step(ref cx);
			x = cx.stack.Pop();
			if ((photonView != null && photonView.isMine) || (photonView == null && gameController.isScriptAuthority)) {
				if (netID != 0) {
					gameController.Signal(GameSignal.Scripted, ((int) (long) x.value << 16) | netID);
				} else {
					OnSignal((int) (long) x.value);
				}
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// Raises a named event on the first Scriptable in the target object or its children, only
		// if that script is local; ScriptEvent then replicates it.
		case "Invoke":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			if (x.value is GameObject) {
				Scriptable script = ((GameObject) x.value).GetComponentInChildren<Scriptable>();
				if (script != null && script.isLocal) {
					script.ScriptEvent((string) y.value);
				}
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// The third argument's token picks the integer, float or string event; any other token is
		// cast to string.
		case "Invoke1":
			Step(ref cx);
			Step(ref cx);
			Step(ref cx);
			v = cx.stack.Pop();
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			if (x.value is GameObject) {
				Scriptable script = ((GameObject) x.value).GetComponentInChildren<Scriptable>();
				if (script != null && script.isLocal) {
					if (v.token == ParseToken.Int) {
						script.ScriptEventInt((string) y.value, (int) (long) v.value);
					} else if (v.token == ParseToken.Float) {
						script.ScriptEventFloat((string) y.value, (float) (double) v.value);
					} else {
						script.ScriptEventString((string) y.value, (string) v.value);
					}
				}
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// Unity SendMessage that does not fail when no receiver exists.
		case "SendMessage":
			Step(ref cx);
			Step(ref cx);
			Step(ref cx);
			v = cx.stack.Pop();
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			if (x.value is GameObject) {
				((GameObject) x.value).SendMessage((string) y.value, v.value, SendMessageOptions.DontRequireReceiver);
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		case "Despawn":
			Step(ref cx);
			x = cx.stack.Peek();
			Despawn((GameObject) x.value);
			break;
		case "Recycle":
			Step(ref cx);
			x = cx.stack.Peek();
			gameController.DestroyPooled((GameObject) x.value);
			break;
		// A bracket list of layer names becomes a combined mask; a single name becomes a one-bit
		// mask. The mask decides which objects collision, trigger and overlap events consider.
		case "CollideLayer":
		case "LayerMask": {
			Step(ref cx);
			x = cx.stack.Peek();
			if (x.token == ParseToken.Bracket) {
				List<ParseNode> l = (List<ParseNode>) x.value;
				string[] c = new string[l.Count];
				for (int i = 0; i < l.Count; i++) {
					c[i] = (string) l[i].value;
				}
				_layerMask = LayerMask.GetMask(c);
			} else {
				_layerMask = 1 << LayerMask.NameToLayer((string) x.value);
			}
			break;
		}
		// Sets the per-activation trigger limit; the argument stays as the result.
		case "TriggerLimit":
			Step(ref cx);
			x = cx.stack.Peek();
			_triggerLimit = (int) (long) x.value;
			break;
		// Later events whose other object is this one are skipped by Run(name).
		case "Mute":
			Step(ref cx);
			x = cx.stack.Pop();
			if (mutes == null) {
				mutes = new HashSet<GameObject>();
			}
			mutes.Add((GameObject) x.value);
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// Runs the block in its own context on Unity's coroutine loop. The enumerator is the
		// result, so StopCoroutine can take it later.
		case "StartCoroutine": {
			Step(ref cx);
			x = cx.stack.Pop();
			IEnumerator co = RunCo((List<ParseNode>) x.value);
			StartCoroutine(co);
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = co });
			break;
		}
		case "StopCoroutine":
			Step(ref cx);
			x = cx.stack.Peek();
			if (x.value != null) {
				StopCoroutine((IEnumerator) x.value);
			}
			break;
		// Yield and the other latent built-ins only mark cx.op; RunCo performs the wait.
		case "Yield":
			cx.op = LatentOp.Yield;
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// The seconds value stays on the stack as the result and is read by RunCo.
		case "WaitForSeconds":
			Step(ref cx);
			cx.op = LatentOp.WaitTime;
			break;
		// Handles objects, behaviours, colliders, particle emission and renderers, in that order
		// of checks; other values are ignored. The flag is returned as the result.
		case "SetActive":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			if (x.value is GameObject) {
				((GameObject) x.value).SetActive((long) y.value != 0L);
			} else if (x.value is Behaviour) {
				((Behaviour) x.value).enabled = (long) y.value != 0L;
			} else if (x.value is Collider) {
				((Collider) x.value).enabled = (long) y.value != 0L;
			} else if (x.value is ParticleSystem) {
				// The emission module is fetched into a local; setting enabled on it still applies
				// to the particle system.
				var emission = ((ParticleSystem) x.value).emission;
				emission.enabled = (long) y.value != 0L;
			} else if (x.value is Renderer) {
				((Renderer) x.value).enabled = (long) y.value != 0L;
			}
			cx.stack.Push(y);
			break;
		case "FindWithTag":
			Step(ref cx);
			x = cx.stack.Pop();
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = GameObject.FindWithTag((string) x.value) });
			break;
		// Integer and float weights both work; the result is null.
		case "SetLayerWeight":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			animator.SetLayerWeight((int) (long) x.value, (y.token != ParseToken.Int) ? (float) (double) y.value : (long) y.value);
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		case "SetTrigger":
			Step(ref cx);
			x = cx.stack.Pop();
			animator.SetTrigger((string) x.value);
			cx.stack.Push(new ParseNode { token = ParseToken.Int, value = kOne });
			break;
		case "SetBool":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			animator.SetBool((string) x.value, (long) y.value != 0L);
			cx.stack.Push(y);
			break;
		case "SetInteger":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			animator.SetInteger((string) x.value, (int) (long) y.value);
			cx.stack.Push(y);
			break;
		case "SetFloat":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			animator.SetFloat((string) x.value, (y.token != ParseToken.Int) ? (float) (double) y.value : (long) y.value);
			cx.stack.Push(y);
			break;
		// Arguments are layer index, then state name; RunCo pops the name and keeps the layer as
		// the result.
		case "WaitForState":
			Step(ref cx);
			Step(ref cx);
			cx.op = LatentOp.WaitState;
			break;
		case "WaitForStateEnd":
			Step(ref cx);
			Step(ref cx);
			cx.op = LatentOp.WaitStateEnd;
			break;
		// Arguments are layer, target weight and duration in seconds.
		case "FadeLayerWeight":
			Step(ref cx);
			Step(ref cx);
			Step(ref cx);
			cx.op = LatentOp.FadeLayerWeight;
			break;
		// Sends the NavMeshAgent toward the target object's position; the target stays as the
		// result.
		case "SetDestination":
			Step(ref cx);
			x = cx.stack.Peek();
			navMeshAgent.SetDestination(((GameObject) x.value).transform.position);
			break;
		case "StopMoving":
			Step(ref cx);
			x = cx.stack.Peek();
			navMeshAgent.SetDestination(((GameObject) x.value).transform.position);
			break;
		case "WaitForDestination":
			cx.op = LatentOp.WaitDestination;
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		case "WaitForGamePlay":
			cx.op = LatentOp.WaitForGamePlay;
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// Sends the cue name to the main spot effect and to each auxiliary one that is a
		// SpotEffectOnCue; others are skipped.
		case "Cue":
			Step(ref cx);
			x = cx.stack.Peek();
			SpotEffectOnCue cs = spotEffect as SpotEffectOnCue;
			if (cs != null) {
				cs.CueWithName((string) x.value);
			}
			for (int i = 0; i != auxSpotEffects.Length; i++) {
				if ((cs = auxSpotEffects[i] as SpotEffectOnCue) != null) {
					cs.CueWithName((string) x.value);
				}
			}
			break;
		// Same pattern as Cue, for spot effects that are SpotEffectWithFade.
		case "CueIn":
			Step(ref cx);
			x = cx.stack.Peek();
			SpotEffectWithFade sf = spotEffect as SpotEffectWithFade;
			if (sf != null) {
				sf.CueInWithName((string) x.value);
			}
			for (int i = 0; i != auxSpotEffects.Length; i++) {
				if ((sf = auxSpotEffects[i] as SpotEffectWithFade) != null) {
					sf.CueInWithName((string) x.value);
				}
			}
			break;
		case "CueOut":
			Step(ref cx);
			x = cx.stack.Peek();
			SpotEffectWithFade cf = spotEffect as SpotEffectWithFade;
			if (cf != null) {
				cf.CueOutWithName((string) x.value);
			}
			for (int i = 0; i != auxSpotEffects.Length; i++) {
				if ((cf = auxSpotEffects[i] as SpotEffectWithFade) != null) {
					cf.CueOutWithName((string) x.value);
				}
			}
			break;
		// Takes a free source from the pool; when none is free, nothing plays and the result is
		// null. With foley sounds, the index picks the entry and the volume argument scales its
		// volume; otherwise the deprecated clip array is used at pitch 1. The source is the
		// result, for StopSound, WaitForSound or FadeSound.
		case "PlaySound": {
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			AudioSource aud = availSources.Count > 0 ? availSources.Pop() : null;
			if (aud != null) {
				if (sounds.Length > 0) {
					FoleySound foo = sounds[(long) x.value];
					if (foo != null) {
						aud.clip = foo.GetRandomAudioClip();
						aud.volume = ((y.token != ParseToken.Int) ? (float) (double) y.value : (long) y.value) * foo.GetVolume();
						aud.pitch = foo.GetPitch();
						aud.loop = foo.loop;
					}
				} else {
					aud.clip = audioClips[(long) x.value];
					aud.volume = (y.token != ParseToken.Int) ? (float) (double) y.value : (long) y.value;
					aud.pitch = 1;
					aud.loop = false;
				}
				aud.Play();
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = aud });
			break;
		}
		// Same as PlaySound, except the clip-array path loops; foley sounds loop according to
		// their own setting.
		case "LoopSound": {
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			AudioSource aud = availSources.Count > 0 ? availSources.Pop() : null;
			if (aud != null) {
				if (sounds.Length > 0) {
					FoleySound foo = sounds[(long) x.value];
					if (foo != null) {
						aud.clip = foo.GetRandomAudioClip();
						aud.volume = ((y.token != ParseToken.Int) ? (float) (double) y.value : (long) y.value) * foo.GetVolume();
						aud.pitch = foo.GetPitch();
						aud.loop = foo.loop;
					}
				} else {
					aud.clip = audioClips[(long) x.value];
					aud.volume = (y.token != ParseToken.Int) ? (float) (double) y.value : (long) y.value;
					aud.pitch = 1;
					aud.loop = true;
				}
				aud.Play();
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = aud });
			break;
		}
		// Stops the source and returns it to the pool; null from a failed play is ignored.
		case "StopSound":
			Step(ref cx);
			x = cx.stack.Pop();
			if (x.value != null) {
				((AudioSource) x.value).Stop();
				availSources.Push((AudioSource) x.value);
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		case "WaitForSound":
			Step(ref cx);
			cx.op = LatentOp.WaitSound;
			break;
		// Arguments are source, target volume and duration in seconds.
		case "FadeSound":
			Step(ref cx);
			Step(ref cx);
			Step(ref cx);
			cx.op = LatentOp.FadeSound;
			break;
		// Runs the block once per distinct root object in range, with other set to it; the result
		// is null.
		case "OverlapSphere":
			Step(ref cx);
			Step(ref cx);
			y = cx.stack.Pop();
			x = cx.stack.Pop();
			HashSet<GameObject> set = OverlappingGameObjects((x.token != ParseToken.Int) ? (float) (double) x.value : (long) x.value);
			HashSet<GameObject>.Enumerator e = set.GetEnumerator();
			while (e.MoveNext()) {
				PushOther(e.Current);
				Run(ref cx, (List<ParseNode>) y.value);
				PopOther();
			}
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
			break;
		// Any other name reads a variable, or gives null when it is undefined.
		default:
			cx.stack.Push(!vars.TryGetValue(s, out x) ? new ParseNode { token = ParseToken.Any, value = null } : x);
			break;
		}
	}

	/// <summary>
	/// Evaluates the next node. Unless it is fetching an operand for an infix operator, it then
	/// folds following operators left to right with no precedence: 1 + 2 * 3 gives (1 + 2) * 3 = 9.
	/// Parens run their list, Let stores the next expression's value under its name, symbols go
	/// through Invoke, and literals push themselves. Returns the token of the result on top.
	/// </summary>
	private ParseToken Step(ref Context cx, bool infix = false) {
		List<ParseNode> n = cx.nodes;
		ParseNode x, y;
		string s;
		x = n[cx.index++];
		switch (x.token) {
		case ParseToken.Paren:
			Run(ref cx, (List<ParseNode>) x.value);
			break;
		case ParseToken.Let:
			Step(ref cx);
			vars[(string) x.value] = cx.stack.Peek();
			break;
		case ParseToken.Sym:
			Invoke(ref cx, (string) x.value);
			break;
		default:
			cx.stack.Push(x);
			break;
		}
		// A non-symbol node ends the expression, and so does a symbol that is not an operator;
		// that symbol is left for the caller's next Step.
		if (!infix) {
			while (cx.index != cx.nodes.Count) {
				y = cx.nodes[cx.index];
				if (y.token != ParseToken.Sym) {
					break;
				}
				s = (string) y.value;
				switch (s) {
				// Integer pairs stay integers; any float operand makes the result a float.
				case "+":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value + (long) y.value });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Float, value = x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value + (long) y.value : (long) x.value + (double) y.value) : (y.token == ParseToken.Int ? (double) x.value + (long) y.value : (double) x.value + (double) y.value) });
					}
					break;
				case "-":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value - (long) y.value });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Float, value = x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value - (long) y.value : (long) x.value - (double) y.value) : (y.token == ParseToken.Int ? (double) x.value - (long) y.value : (double) x.value - (double) y.value) });
					}
					break;
				case "*":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value * (long) y.value });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Float, value = x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value * (long) y.value : (long) x.value * (double) y.value) : (y.token == ParseToken.Int ? (double) x.value * (long) y.value : (double) x.value * (double) y.value) });
					}
					break;
				case "/":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						// Integer division truncates, so 7 / 2 gives 3, while 7 / 2.0 gives 3.5.
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value / (long) y.value });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Float, value = x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value / (long) y.value : (long) x.value / (double) y.value) : (y.token == ParseToken.Int ? (double) x.value / (long) y.value : (double) x.value / (double) y.value) });
					}
					break;
				case "%":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value % (long) y.value });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Float, value = x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value % (long) y.value : (long) x.value % (double) y.value) : (y.token == ParseToken.Int ? (double) x.value % (long) y.value : (double) x.value % (double) y.value) });
					}
					break;
				// Comparisons yield integer 1 when they hold and 0 otherwise.
				case "=":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value != (long) y.value ? kZero : kOne });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value != (long) y.value : (long) x.value != (double) y.value) : (y.token == ParseToken.Int ? (double) x.value != (long) y.value : (double) x.value != (double) y.value)) ? kZero : kOne });
					}
					break;
				case "<=":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value > (long) y.value ? kZero : kOne });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = !(x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value <= (long) y.value : (long) x.value <= (double) y.value) : (y.token == ParseToken.Int ? (double) x.value <= (long) y.value : (double) x.value <= (double) y.value)) ? kZero : kOne });
					}
					break;
				case ">=":
					cx.index++;
					Step(ref cx, true);
					y = cx.stack.Pop();
					x = cx.stack.Pop();
					if (x.token == ParseToken.Int && y.token == ParseToken.Int) {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = (long) x.value < (long) y.value ? kZero : kOne });
					} else {
						cx.stack.Push(new ParseNode { token = ParseToken.Int, value = !(x.token == ParseToken.Int ? (y.token == ParseToken.Int ? (long) x.value >= (long) y.value : (long) x.value >= (double) y.value) : (y.token == ParseToken.Int ? (double) x.value >= (long) y.value : (double) x.value >= (double) y.value)) ? kZero : kOne });
					}
					break;
				default:
					return cx.stack.Peek().token;
				}
			}
		}
		return cx.stack.Peek().token;
	}

	/// <summary>
	/// Walks a block one top-level expression at a time. After each expression, a latent op marked
	/// by Invoke becomes frame yields until its condition holds, and then the result is popped.
	/// </summary>
	private IEnumerator RunCo(List<ParseNode> nodes) {
		Context cx = new Context(nodes);
		while (cx.index < cx.nodes.Count) {
			Step(ref cx);
			switch (cx.op) {
			case LatentOp.Yield:
				yield return null;
				break;
			case LatentOp.WaitTime: {
				ParseNode x = cx.stack.Peek();
				// Counts down scaled frame time; 0.5 seconds at 60 fps with timeScale 1 takes
				// about 30 frames.
				float t = (x.token != ParseToken.Int) ? (float) (double) x.value : (long) x.value;
				while (t > 0) {
					yield return null;
					t -= Time.deltaTime * timeScale;
				}
				break;
			}
			case LatentOp.WaitState: {
				ParseNode x = cx.stack.Pop();
				ParseNode y = cx.stack.Peek();
				while (true) {
					// Polls each frame until the layer's current state has the given name; it ends
					// at once if the layer is already in that state.
					AnimatorStateInfo i = animator.GetCurrentAnimatorStateInfo((int) (long) y.value);
					if (i.IsName((string) x.value)) {
						break;
					}
					yield return null;
				}
				break;
			}
			// Yields at least once, then follows the next state during a transition away from the
			// current one. It ends when the named state is no longer active, or, for a non-looping
			// state, once normalized time reaches 1 and the state is at least as long as one of
			// its clips.
			case LatentOp.WaitStateEnd: {
				ParseNode x = cx.stack.Pop();
				ParseNode y = cx.stack.Peek();
				while (true) {
					yield return null;
					AnimatorStateInfo i = animator.GetCurrentAnimatorStateInfo((int) (long) y.value);
					AnimatorClipInfo[] c = animator.GetCurrentAnimatorClipInfo((int) (long) y.value);
					if (!i.IsName((string) x.value) && animator.IsInTransition((int) (long) y.value)) {
						i = animator.GetNextAnimatorStateInfo((int) (long) y.value);
						c = animator.GetNextAnimatorClipInfo((int) (long) y.value);
					}
					if (!i.IsName((string) x.value)) {
						break;
					}
					if (!i.loop) {
						int j = 0;
						while (j < c.Length) {
							if (i.length >= c[j].clip.length && i.normalizedTime >= 1) {
								break;
							}
							j++;
						}
						if (j < c.Length) {
							break;
						}
					}
				}
				break;
			}
			// Lerps from the current weight to the target over the duration. With duration 2 and
			// timeScale 1, t gains deltaTime / 2 each frame, and Mathf.Lerp clamps t, so the last
			// step lands exactly on the target.
			case LatentOp.FadeLayerWeight: {
				ParseNode x = cx.stack.Pop();
				float f = (x.token != ParseToken.Int) ? (float) (double) x.value : (long) x.value;
				x = cx.stack.Pop();
				float a = (x.token != ParseToken.Int) ? (float) (double) x.value : (long) x.value;
				x = cx.stack.Peek();
				float v = animator.GetLayerWeight((int) (long) x.value);
				float t = 0;
				while (t < 1) {
					yield return null;
					t += Time.deltaTime * timeScale / f;
					animator.SetLayerWeight((int) (long) x.value, Mathf.Lerp(v, a, t));
				}
				break;
			}
			// Waits until the agent is within its stopping distance and no path is pending.
			case LatentOp.WaitDestination:
				while (navMeshAgent.remainingDistance > navMeshAgent.stoppingDistance || navMeshAgent.pathPending) {
					yield return null;
				}
				break;
			// Compares enum ordinals, so any state at or past Play ends the wait.
			case LatentOp.WaitForGamePlay:
				while ((int) gameController.state < (int) GameState.Play) {
					yield return null;
				}
				break;
			// A null source from a failed PlaySound ends the wait at once.
			case LatentOp.WaitSound: {
				ParseNode x = cx.stack.Peek();
				if (x.value != null) {
					while (((AudioSource) x.value).isPlaying) {
						yield return null;
					}
				}
				break;
			}
			// Same timing as FadeLayerWeight, applied to the source's volume.
			case LatentOp.FadeSound: {
				ParseNode x = cx.stack.Pop();
				float f = (x.token != ParseToken.Int) ? (float) (double) x.value : (long) x.value;
				x = cx.stack.Pop();
				float a = (x.token != ParseToken.Int) ? (float) (double) x.value : (long) x.value;
				x = cx.stack.Peek();
				float v = ((AudioSource) x.value).volume;
				float t = 0;
				while (t < 1) {
					yield return null;
					t += Time.deltaTime * timeScale / f;
					((AudioSource) x.value).volume = Mathf.Lerp(v, a, t);
				}
				break;
			}
			}
			// Clears the op and pops the expression's result, keeping the coroutine's stack empty
			// between expressions.
			cx.op = LatentOp.None;
			cx.stack.Pop();
		}
	}

	/// <summary>
	/// Runs a node list in the given context and leaves only the last expression's result, popping
	/// each earlier one before the next Step. The caller's nodes and index are saved and restored,
	/// so nested blocks and handlers resume where they were. An empty list pushes null, so the
	/// one-result rule holds.
	/// </summary>
	private void Run(ref Context cx, List<ParseNode> n) {
		if (n.Count != 0) {
			List<ParseNode> s = cx.nodes;
			int i = cx.index;
			cx.nodes = n;
			cx.index = 0;
			Step(ref cx);
			while (cx.index < cx.nodes.Count) {
				cx.stack.Pop();
				Step(ref cx);
			}
			cx.nodes = s;
			cx.index = i;
		} else {
			cx.stack.Push(new ParseNode { token = ParseToken.Any, value = null });
		}
	}

	/// <summary>
	/// Runs the handler stored under name only if it is a brace block, then pops its result.
	/// Missing names do nothing, and the event is skipped when the current other object is muted.
	/// </summary>
	private void Run(ref Context cx, string name) {
		if (others == null || others.Count == 0 || mutes == null || !mutes.Contains(others.Peek())) {
			ParseNode n;
			if (vars.TryGetValue(name, out n) && n.token == ParseToken.Brace) {
				Run(ref cx, (List<ParseNode>) n.value);
				cx.stack.Pop();
			}
		}
	}
}
