// Stand-in for the Unity engine's Animator: plays nothing, but keeps what callers set and read back. Its
// bool, trigger and float parameters are kept by name hash (integer parameters, the time and the look-at
// target are never read back, so not kept); Play makes a state the current one of its layer; layer
// weights, speed and the controller are held. With no controller asset there are no transitions, clips or
// state machine behaviours, so states change only through Play. With no avatar asset, a humanoid bone is
// the transform in the animator's hierarchy named after the bone ("Head", "RightHand", ...), and the IK
// goals, root motion and feet heights are at rest.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public enum HumanBodyBones
	{
		Hips = 0,
		LeftUpperLeg = 1,
		RightUpperLeg = 2,
		LeftLowerLeg = 3,
		RightLowerLeg = 4,
		Chest = 8,
		Head = 10,
		LeftUpperArm = 13,
		RightUpperArm = 14,
		LeftLowerArm = 15,
		RightLowerArm = 16,
		LeftHand = 17,
		RightHand = 18,
		UpperChest = 54
	}

	public enum AvatarIKGoal
	{
		LeftFoot = 0,
		RightFoot = 1
	}

	public struct AnimatorStateInfo
	{
		internal int fullPathHash;

		public int shortNameHash { get; internal set; }

		public float normalizedTime { get; internal set; }

		public float length { get; }

		public bool loop { get; }

		// True for the state's name alone or its full path ("Base Layer.name").
		public bool IsName(string name)
		{
			int hash = Animator.StringToHash(name);
			return hash == shortNameHash || hash == fullPathHash;
		}
	}

	public struct AnimatorClipInfo
	{
		public AnimationClip clip { get; }
	}

	public abstract class StateMachineBehaviour : ScriptableObject
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
		}

		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
		}
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
		readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
		readonly Dictionary<int, float> _layerWeights = new Dictionary<int, float>();
		readonly Dictionary<int, AnimatorStateInfo> _states = new Dictionary<int, AnimatorStateInfo>();

		public float speed { get; set; }

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		// With no controller there is nothing more to set up than being active and enabled.
		public bool isInitialized
		{
			get { return isActiveAndEnabled; }
		}

		public Vector3 deltaPosition
		{
			get { return Vector3.zero; }
		}

		public Quaternion rootRotation
		{
			get { return transform.rotation; }
		}

		public float leftFeetBottomHeight
		{
			get { return 0f; }
		}

		public float rightFeetBottomHeight
		{
			get { return 0f; }
		}

		// The same hash for the same name on every run (CRC-32 of the UTF-8 bytes).
		public static int StringToHash(string name)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in Encoding.UTF8.GetBytes(name))
			{
				crc ^= b;
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return (int)~crc;
		}

		public bool GetBool(string name)
		{
			return GetBool(StringToHash(name));
		}

		public bool GetBool(int id)
		{
			bool value;
			return _bools.TryGetValue(id, out value) && value;
		}

		public void SetBool(string name, bool value)
		{
			SetBool(StringToHash(name), value);
		}

		public void SetBool(int id, bool value)
		{
			_bools[id] = value;
		}

		// A trigger is a bool that stays set until reset (no transition here consumes it).
		public void SetTrigger(string name)
		{
			SetTrigger(StringToHash(name));
		}

		public void SetTrigger(int id)
		{
			_bools[id] = true;
		}

		public void ResetTrigger(string name)
		{
			ResetTrigger(StringToHash(name));
		}

		public void ResetTrigger(int id)
		{
			_bools[id] = false;
		}

		public float GetFloat(int id)
		{
			float value;
			return _floats.TryGetValue(id, out value) ? value : 0f;
		}

		public void SetFloat(string name, float value)
		{
			SetFloat(StringToHash(name), value);
		}

		public void SetFloat(int id, float value)
		{
			_floats[id] = value;
		}

		public void SetInteger(string name, int value)
		{
			SetInteger(StringToHash(name), value);
		}

		public void SetInteger(int id, int value)
		{
		}

		// The base layer weighs 1 and the others 0 until set.
		public float GetLayerWeight(int layerIndex)
		{
			float weight;
			if (_layerWeights.TryGetValue(layerIndex, out weight))
				return weight;
			return layerIndex == 0 ? 1f : 0f;
		}

		public void SetLayerWeight(int layerIndex, float weight)
		{
			_layerWeights[layerIndex] = weight;
		}

		// A layer of -1 means the base layer.
		public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
		{
			int l = layer < 0 ? 0 : layer;
			string shortName = stateName;
			string fullPath = stateName;
			int dot = stateName.LastIndexOf('.');
			if (dot >= 0)
				shortName = stateName.Substring(dot + 1);
			else
				fullPath = (l == 0 ? "Base Layer" : "Layer " + l) + "." + stateName;
			_states[l] = new AnimatorStateInfo
			{
				shortNameHash = StringToHash(shortName),
				fullPathHash = StringToHash(fullPath),
				normalizedTime = normalizedTime
			};
		}

		public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
		{
			int l = layer < 0 ? 0 : layer;
			_states[l] = new AnimatorStateInfo
			{
				shortNameHash = stateNameHash,
				fullPathHash = stateNameHash,
				normalizedTime = normalizedTime
			};
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			AnimatorStateInfo info;
			return _states.TryGetValue(layerIndex, out info) ? info : default(AnimatorStateInfo);
		}

		// No transitions here, so there is never a next state.
		public bool IsInTransition(int layerIndex)
		{
			return false;
		}

		public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
		{
			return default(AnimatorStateInfo);
		}

		public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
		{
			return new AnimatorClipInfo[0];
		}

		public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
		{
			return new AnimatorClipInfo[0];
		}

		public T[] GetBehaviours<T>() where T : StateMachineBehaviour
		{
			return new T[0];
		}

		// Evaluates the state machine; with no clips there is nothing to move.
		public void Update(float deltaTime)
		{
		}

		public void SetTime(double time)
		{
		}

		public Transform GetBoneTransform(HumanBodyBones humanBoneId)
		{
			return FindByName(transform, humanBoneId.ToString());
		}

		static Transform FindByName(Transform t, string name)
		{
			if (t.name == name)
				return t;
			for (int i = 0; i < t.childCount; i++)
			{
				Transform found = FindByName(t.GetChild(i), name);
				if (found != null)
					return found;
			}
			return null;
		}

		public Vector3 GetIKPosition(AvatarIKGoal goal)
		{
			return Vector3.zero;
		}

		public Quaternion GetIKRotation(AvatarIKGoal goal)
		{
			return Quaternion.identity;
		}

		public void SetLookAtPosition(Vector3 lookAtPosition)
		{
		}

		public void SetLookAtWeight(float weight)
		{
		}
	}
}
