// Stand-in for the Facebook SDK's Facebook.MiniJSON namespace: a file names it in a using line but
// calls nothing in it, so the namespace is declared and holds no type.
namespace Facebook.MiniJSON
{
}
