/*
 * Runs VsttTestRunner against this assembly, whose Sample and SampleMore namespaces hold six test
 * methods, and checks both the overall run state and each result that reaches the test class,
 * which acts as the listener. The constructor sets the Visual Studio 8.0 InstallDir registry value
 * before every test, and Names sorts and then empties the collected results, so a single test can
 * check several runs one after another.
 */
using System;
using System.Collections;
using System.Reflection;
using Microsoft.Win32;
using TestDriven.Framework;
using TestDriven.VisualStudioTestTools;
using Xunit;

// One class, so that the tests, which share results.trx and the registry, run one at a time.
public class VsttTestRunnerTests : ITestListener
{
	const string Key = @"SOFTWARE\Microsoft\VisualStudio\8.0";
	/// <summary>
	/// Filled by TestFinished in the order results arrive, and emptied by Names.
	/// </summary>
	ArrayList results = new ArrayList();
	ITestRunner runner = new VsttTestRunner();
	/// <summary>
	/// The runner is pointed at the test assembly itself, so the Sample classes are the tests it
	/// finds.
	/// </summary>
	Assembly assembly = typeof(VsttTestRunnerTests).Assembly;

	public VsttTestRunnerTests()
	{
		// MSTest.exe is built into this folder.
		Registry.LocalMachine.CreateSubKey(Key).SetValue("InstallDir", AppDomain.CurrentDomain.BaseDirectory);
	}

	void ITestListener.TestFinished(TestResult result)
	{
		results.Add(result);
	}

	/// <summary>
	/// Sorting makes the check independent of reporting order, and clearing lets the next run start
	/// empty; after RunMember on Sample.Calc this gives "Sample.Calc.Adds Sample.Calc.AddsTwice".
	/// </summary>
	string Names()
	{
		ArrayList names = new ArrayList();
		foreach (TestResult result in results)
			names.Add(result.Name);
		names.Sort();
		results.Clear();
		return string.Join(" ", (string[])names.ToArray(typeof(string)));
	}

	[Fact]
	public void RunAssemblyReportsEveryTest()
	{
		Assert.Equal(TestRunState.OK, runner.RunAssembly(this, assembly));
		Hashtable byName = new Hashtable();
		foreach (TestResult result in results)
		{
			// Every result carries 6, the size of the whole run, whichever test it belongs to.
			Assert.Equal(6, result.TotalTests);
			byName[result.Name] = result;
		}
		Assert.Equal(TestState.Passed, ((TestResult)byName["Sample.Calc.Adds"]).State);
		Assert.Equal(TestState.Skipped, ((TestResult)byName["Sample.CalcExtra.Unsure"]).State);
		// Runs has an empty body, but its class's constructor throws, so it must still be reported
		// as Failed.
		Assert.Equal(TestState.Failed, ((TestResult)byName["Sample.NoSetup.Runs"]).State);
		TestResult failed = (TestResult)byName["Sample.CalcExtra.Fails"];
		Assert.Equal(TestState.Failed, failed.State);
		Assert.Contains("broken", failed.Message);
		Assert.Contains("Sample.CalcExtra.Fails", failed.StackTrace);
		Assert.Equal("Sample.Calc.Adds Sample.Calc.AddsTwice Sample.CalcExtra.Fails Sample.CalcExtra.Unsure Sample.NoSetup.Runs SampleMore.Other.Passes", Names());
	}

	[Fact]
	public void RunMemberRunsOneMethod()
	{
		Assert.Equal(TestRunState.OK, runner.RunMember(this, assembly, typeof(Sample.Calc).GetMethod("Adds")));
		Assert.Equal("Sample.Calc.Adds", Names());
	}

	[Fact]
	public void RunMemberRunsOneClass()
	{
		Assert.Equal(TestRunState.OK, runner.RunMember(this, assembly, typeof(Sample.Calc)));
		Assert.Equal("Sample.Calc.Adds Sample.Calc.AddsTwice", Names());
	}

	[Fact]
	public void RunNamespaceRunsThatNamespace()
	{
		Assert.Equal(TestRunState.OK, runner.RunNamespace(this, assembly, "SampleMore"));
		Assert.Equal("SampleMore.Other.Passes", Names());
		// A null or empty namespace selects the whole assembly, which gives all six names.
		runner.RunNamespace(this, assembly, null);
		Assert.Equal(6, Names().Split(' ').Length);
		runner.RunNamespace(this, assembly, "");
		Assert.Equal(6, Names().Split(' ').Length);
	}

	[Fact]
	public void RunMemberWithAPropertyIsAnError()
	{
		// A property is neither a type nor a method, so the run state is Error and no test is
		// reported.
		Assert.Equal(TestRunState.Error, runner.RunMember(this, assembly, typeof(Sample.Calc).GetProperty("Four")));
		Assert.Empty(results);
	}

	[Fact]
	public void NothingToRunIsAnErrorAfterAnEarlierRun()
	{
		// The MSTest stub saves no results file when no test matches, so the file left by this
		// first run is still on disk; the check below makes sure it is not reported a second time.
		runner.RunAssembly(this, assembly);
		results.Clear();
		Assert.Equal(TestRunState.Error, runner.RunNamespace(this, assembly, "Nothing"));
		Assert.Empty(results);
	}

	[Fact]
	public void VisualStudioNotFoundIsAnError()
	{
		// Three ways of losing Visual Studio are tried in turn: InstallDir pointing at a missing
		// folder, the value removed, and the whole key removed; each must give Error without any
		// result.
		Registry.LocalMachine.OpenSubKey(Key, true).SetValue("InstallDir", Environment.CurrentDirectory + "/missing");
		Assert.Equal(TestRunState.Error, runner.RunAssembly(this, assembly));
		Registry.LocalMachine.OpenSubKey(Key, true).DeleteValue("InstallDir");
		Assert.Equal(TestRunState.Error, runner.RunAssembly(this, assembly));
		// The key stays absent only until the next test's constructor, whose CreateSubKey makes it
		// again.
		Registry.LocalMachine.DeleteSubKeyTree(Key);
		Assert.Equal(TestRunState.Error, runner.RunAssembly(this, assembly));
		Assert.Empty(results);
	}
}
