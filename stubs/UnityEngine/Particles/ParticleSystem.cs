// Stand-in for the Unity engine's ParticleSystem: holds its settings and emits nothing (so playing and
// stopping change nothing). As in the engine, the emission module is a view of its system: settings made
// through it stay on the system.
namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		bool _emissionEnabled = true;
		MinMaxCurve _emissionRate = new MinMaxCurve(10f);

		public float startSize { get; set; }

		public float time { get; set; }

		public EmissionModule emission
		{
			get { return new EmissionModule(this); }
		}

		public void Play()
		{
		}

		public void Stop()
		{
		}

		public void Stop(bool withChildren)
		{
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

			public float constantMax { get; }
		}
	}
}
