// Stand-in for the maker's diagnostics library Ixvera.Proglibs.Dus, which cannot be had:
// a failed Assert, and Fatal, throw an exception carrying the message.
using System;

namespace Ixvera.Proglibs.Dus
{
	public static class Dus
	{
		public static void Assert(bool condition, string message)
		{
			if (!condition)
			{
				Fatal(message);
			}
		}

		public static void Fatal(string message)
		{
			throw new InvalidOperationException(message);
		}
	}
}
