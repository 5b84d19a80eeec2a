// Stand-in for the DeltaDNA SDK's Singleton<T> (DeltaDNA): the one shared instance of an SDK class,
// made on first use.
namespace DeltaDNA
{
	public class Singleton<T> where T : Singleton<T>, new()
	{
		static T instance;

		public static T Instance
		{
			get
			{
				if (null == instance)
				{
					instance = new T();
				}
				return instance;
			}
		}
	}
}
