// Does the host program's part: loads a test assembly, hands VsttTestRunner a listener and
// prints what it hears. Usage: Example.exe ASSEMBLY [TYPE | TYPE.MEMBER | NAMESPACE]
using System;
using System.Reflection;
using TestDriven.Framework;
using TestDriven.VisualStudioTestTools;

class Example : ITestListener
{
	static void Main(string[] args)
	{
		// Without an argument, args[0] throws before any test runs; a second argument is optional
		// and narrows the run.
		Assembly assembly = Assembly.LoadFrom(args[0]);
		ITestRunner runner = new VsttTestRunner();
		Example listener = new Example();
		TestRunState state;
		if (args.Length < 2)
			state = runner.RunAssembly(listener, assembly);
		else
		{
			// The name is tried first as a type, then as TYPE.MEMBER, then as a namespace:
			// "Sample.Calc" is found as a type, "Sample.Calc.Adds" fails as a type but splits at
			// the last dot into owner Sample.Calc and member "Adds", and "SampleMore" has no dot,
			// so it falls through to RunNamespace.
			string name = args[1];
			int dot = name.LastIndexOf('.');
			Type type = assembly.GetType(name);
			Type owner = dot < 0 ? null : assembly.GetType(name.Substring(0, dot));
			if (type != null)
				state = runner.RunMember(listener, assembly, type);
			else if (owner != null)
			{
				MemberInfo[] members = owner.GetMember(name.Substring(dot + 1));
				// GetMember returns every overload of the name and only the first is run; a name
				// with no member hands RunMember null.
				state = runner.RunMember(listener, assembly, members.Length == 0 ? null : members[0]);
			}
			else
				state = runner.RunNamespace(listener, assembly, name);
		}
		Console.WriteLine(state);
	}

	public void TestFinished(TestResult result)
	{
		// TotalTests is the count for the whole run, repeated on each result, not a count for this
		// one test.
		Console.WriteLine(result.State + " " + result.Name + " (" + result.TotalTests + " tests)");
		if (result.Message != null)
			Console.WriteLine("  " + result.Message);
		if (result.StackTrace != null)
			Console.WriteLine(result.StackTrace);
	}
}
