// Stand-in for the Unity engine's UnityEngine.Experimental.Director namespace: the project's files only name
// it in a using, so it is declared and holds nothing.
namespace UnityEngine.Experimental.Director
{
}
