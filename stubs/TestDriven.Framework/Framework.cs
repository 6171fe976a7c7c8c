// Stand-in for the TestDriven.Framework assembly of the host program that loads test-runner
// plug-ins: only the types and members that VsttTestRunner uses.
using System.Reflection;

namespace TestDriven.Framework
{
	public enum TestRunState { OK, Error }

	public enum TestState { Passed, Failed, Skipped }

	public class TestResult
	{
		public string Name;
		public TestState State;
		public string Message;
		public string StackTrace;
		public int TotalTests;
	}

	public interface ITestListener
	{
		void TestFinished(TestResult result);
	}

	public interface ITestRunner
	{
		TestRunState RunAssembly(ITestListener testListener, Assembly assembly);
		TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member);
		TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns);
	}
}
