/*
 * Runs unit tests by loading MSTest.exe into the current process and reports each result from its
 * .trx file to the listener. Each public Run method turns the assembly's code base into a local
 * path and builds optional /test filters, then start finds the Visual Studio 8.0 install folder in
 * the registry and runs MSTest. While MSTest runs, a Resolver attached to AssemblyResolve loads
 * its dependencies from the install folders. Afterwards results.trx is parsed and test methods are
 * paired with results by position.
 */
using System;
using System.IO;
using System.Reflection;

using Microsoft.Win32;
using System.Diagnostics;
using System.Xml;
using System.Collections;


namespace TestDriven.VisualStudioTestTools
{
	/// <summary>
	/// VS.NET 2005 Unit Testing Runner.
	/// </summary>
	public class VsttTestRunner : TestDriven.Framework.ITestRunner
	{
		public TestDriven.Framework.TestRunState RunAssembly(TestDriven.Framework.ITestListener testListener, Assembly assembly)
		{
			string testContainer = new Uri(assembly.CodeBase).LocalPath;
		    return start(testListener, testContainer, null, false);
		}

		public TestDriven.Framework.TestRunState RunMember(TestDriven.Framework.ITestListener testListener, Assembly assembly, MemberInfo member)
		{
			string testContainer = new Uri(assembly.CodeBase).LocalPath;
			if (member is MethodInfo)
			{
				MethodInfo method = (MethodInfo)member;
				// ReflectedType names the class the method was reached through, which matters for
				// inherited methods; only this single-method case adds /unique.
				string[] tests = new string[] { method.ReflectedType.FullName + "." +method.Name };
				return start(testListener, testContainer, tests, true);
			}
			else if (member is Type)
			{
				Type type = (Type)member;
                // The trailing dot ends the filter at the type name, and it is passed without
                // /unique, unlike a single method.
                string[] tests = new string[] { type.FullName + "." };
                return start(testListener, testContainer, tests, false);
			}
			else 
			    return TestDriven.Framework.TestRunState.Error;
		}

		public TestDriven.Framework.TestRunState RunNamespace(TestDriven.Framework.ITestListener testListener, Assembly assembly, string ns)
		{
			string testContainer = new Uri(assembly.CodeBase).LocalPath;
			// A null or empty namespace runs the whole container, the same as RunAssembly.
			if (ns == null || ns.Length == 0)
			    return start(testListener, testContainer, null, false);
			string[] tests = new string[] { ns + "." };
			return start(testListener, testContainer, tests, false);
		}

		static TestDriven.Framework.TestRunState start(TestDriven.Framework.ITestListener testListener, string testContainer, string[] tests, bool unique)
		{
			string VSTThome = null;
			// A missing key or a missing InstallDir value returns Error before anything runs.
			using (RegistryKey r = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\8.0"))
			{
				if (r == null)
				{
					return TestDriven.Framework.TestRunState.Error;
				}
				VSTThome = (string)r.GetValue("InstallDir");
				if (VSTThome == null)
				{
					return TestDriven.Framework.TestRunState.Error;
				}
			}

			string MSTestExe = Path.Combine(VSTThome, "MSTest.exe");
			if (!File.Exists(MSTestExe))
			{
				return TestDriven.Framework.TestRunState.Error;
			}
	
			// The relative path resolves against the working directory, and deleting it first
			// means the existence check after the run can't pick up an earlier run's file.
			string resultsFile = "results.trx";

			if (File.Exists(resultsFile)) 
			    File.Delete(resultsFile);
			
			ArrayList args = new ArrayList();
			args.Add("/resultsfile:" + resultsFile);
			args.Add("/noisolation");
			args.Add("/nologo");
			args.Add("/testcontainer:" + testContainer);
			if (unique)
				args.Add("/unique");
			if (tests != null)
			{
				foreach (string test in tests)
					args.Add("/test:" + test);
			}
			
			string[] newArgs = (string[])args.ToArray(typeof(string));

			// The exit code is ignored, so success is judged only by whether a results file
			// appears.
			executeInProc(MSTestExe, newArgs);

			Console.WriteLine("");
				
			if (!File.Exists(resultsFile))
			{
				return TestDriven.Framework.TestRunState.Error;
			}

			XmlDocument doc = new XmlDocument();
			// With no resolver, loading fetches no external DTDs or entities.
			doc.XmlResolver = null;
			doc.Load(resultsFile);

			// The f-th testMethod is read with the f-th UnitTestResult. If there are fewer results
			// than methods, r becomes null and the loop throws.
			XmlNodeList testMethods = doc.SelectNodes("Tests/TestRun/tests/value/testMethod");
			XmlNodeList unitTestResults = doc.SelectNodes("Tests/UnitTestResult");
			for (int f = 0; f < testMethods.Count; f++)
			{
				TestDriven.Framework.TestResult result = new TestDriven.Framework.TestResult();
				XmlNode xn = testMethods[f];
				result.Name = xn.SelectSingleNode("name").InnerText;
								
				XmlNode r =  unitTestResults[f];
				XmlNode o = r.SelectSingleNode("outcome/value__");
				// int.Parse throws if the outcome text isn't a number.
				int outcome = int.Parse(o.InnerText);
				XmlNode e = r.SelectSingleNode("errorInfo");
				if (e != null)
				{
					switch(outcome)
					{
						// With errorInfo present, outcome code 4 (inconclusive) is reported as
						// skipped and every other code, Error (0) included, as failed.
						case 4:
							result.State = TestDriven.Framework.TestState.Skipped;
							break;
						default:
							result.State = TestDriven.Framework.TestState.Failed;
							break;
					}
					XmlNode message = e.SelectSingleNode("message");
					if (message != null)
						result.Message = message.InnerText;
					XmlNode stackTrace = e.SelectSingleNode("stackTrace");
					if (stackTrace != null)
						result.StackTrace = stackTrace.InnerText;
				}
				else
					result.State = TestDriven.Framework.TestState.Passed;
				
				result.TotalTests = testMethods.Count;
				testListener.TestFinished(result);	
			}

			// OK is returned even when tests failed, because failures are reported per result.
			return TestDriven.Framework.TestRunState.OK;	
		}

		static int executeOutOfProc(string exeFile, string[] args)
		{
			string sargs = "";
			foreach (string arg in args)
			{
				if (sargs.Length > 0)
					sargs += " ";
				// Each argument is quoted and joined with a space, so {"/nologo","/test:A"}
				// becomes "/nologo" "/test:A".
				sargs += "\"" + arg + "\"";
			}

			ProcessStartInfo i = new ProcessStartInfo(exeFile, sargs);
            i.RedirectStandardOutput = true;
			i.UseShellExecute = false;
			i.CreateNoWindow = true;

			Process child = Process.Start(i);
				
			// Reading stdout to its end drains the redirected pipe so the child isn't blocked on a
			// full buffer; the lines are discarded.
			while (true)
			{
				string s = child.StandardOutput.ReadLine();
				if (s == null)
				    break;
			}
			
			return child.ExitCode;
				
		}

		static int executeInProc(string exeFile, string[] args)
		{
			string wd = Path.GetDirectoryName(exeFile);
			// Folders are searched in this order: the MSTest folder, then PublicAssemblies, then
			// PrivateAssemblies.
			Resolver r = new Resolver(wd, Path.Combine(wd, @"PublicAssemblies"), Path.Combine(wd, @"PrivateAssemblies"));
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(r.CurrentDomain_AssemblyResolve);
			
			try
			{
				Assembly a = Assembly.LoadFrom(exeFile);
				// args is wrapped in an object[] because Invoke spreads that array over Main's
				// parameters, and Main takes a single string[].
				return (int)a.EntryPoint.Invoke(null, new object[]{args});
			}
			finally
			{
				// The handler is detached again so that runs in the same process don't pile them up.
				AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(r.CurrentDomain_AssemblyResolve);
			}
		}

		class Resolver
		{
			private string[] dirs;

            public Resolver(params string[] dirs)
            {
                this.dirs = dirs;
            }
			
			public Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
			{
				string name = args.Name.Split(new char[]{','})[0];

				string assemblyFile = null;
				foreach (string dir in dirs)
				{
				    string f = Path.Combine(dir, name + ".dll");
					if (File.Exists(f))
					{
						assemblyFile = f;
						break;
					}
				}

				if (assemblyFile == null)
				{
					// Returning null leaves the runtime to report the load failure.
					Console.WriteLine("Couldn't find " + args.Name);
					return null;
				}
				
				return Assembly.LoadFrom(assemblyFile);
			}
		}
		
	}
}
