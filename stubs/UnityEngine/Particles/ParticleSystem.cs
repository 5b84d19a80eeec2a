// Stand-in for the Unity engine's ParticleSystem: holds whether it was played and its settings, and emits
// nothing. As in the engine, the emission module is a view of its system: settings made through it stay
// on the system.
namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		bool _playing;
		bool _emissionEnabled = true;
		MinMaxCurve _emissionRate = new MinMaxCurve(10f);

		public float startSize { get; set; } = 1f;

		public float time { get; set; }

		public EmissionModule emission
		{
			get { return new EmissionModule(this); }
		}

		public void Play()
		{
			_playing = true;
		}

		public void Stop()
		{
			Stop(true);
		}

		public void Stop(bool withChildren)
		{
			_playing = false;
		}

		public struct EmissionModule
		{
			readonly ParticleSystem _system;

			internal EmissionModule(ParticleSystem system)
			{
				_system = system;
			}

			public bool enabled
			{
				get { return _system._emissionEnabled; }
				set { _system._emissionEnabled = value; }
			}

			public MinMaxCurve rate
			{
				get { return _system._emissionRate; }
				set { _system._emissionRate = value; }
			}
		}

		public struct MinMaxCurve
		{
			public MinMaxCurve(float constant)
			{
				constantMax = constant;
			}

			public float constantMax { get; set; }
		}
	}
}
