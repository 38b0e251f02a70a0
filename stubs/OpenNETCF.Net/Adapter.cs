// Stand-in for the OpenNETCF.Net library, which no package registry serves: it holds only the
// Adapter type that WelvaTra's Form1 names.
namespace OpenNETCF.Net
{
	public class Adapter
	{
	}
}
