/*
 * Starts the program by running Core and returning its integer exit code.
 */
using System.Threading.Tasks;

namespace InstanceManagerCLI
{
	class Program
	{
		static Task<int> Main() => new Core().Run();
	}
}
