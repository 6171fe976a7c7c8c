// Stand-in for Visual Studio 2005's MSTest.exe: runs the [TestMethod]s of a test container in
// this process and writes the results file that VsttTestRunner reads.
using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using Microsoft.VisualStudio.TestTools.UnitTesting;

class MSTest
{
	static int Main(string[] args)
	{
		string container = null;
		string resultsFile = null;
		ArrayList filters = new ArrayList();
		bool unique = false;
		foreach (string arg in args)
		{
			if (arg.StartsWith("/testcontainer:"))
				container = arg.Substring(15);
			else if (arg.StartsWith("/resultsfile:"))
				resultsFile = arg.Substring(13);
			else if (arg.StartsWith("/test:"))
				filters.Add(arg.Substring(6));
			else if (arg == "/unique")
				unique = true;
		}

		Type[] types;
		try
		{
			types = Assembly.LoadFrom(container).GetTypes();
		}
		catch (Exception e)
		{
			Console.WriteLine("Cannot load the test container " + container + ": " + e.Message);
			return 1;
		}

		XmlDocument doc = new XmlDocument();
		XmlNode root = doc.AppendChild(doc.CreateElement("Tests"));
		XmlNode tests = add(add(root, "TestRun"), "tests");
		int count = 0;
		foreach (Type type in types)
		{
			if (!type.IsDefined(typeof(TestClassAttribute), false))
				continue;
			foreach (MethodInfo method in type.GetMethods())
			{
				string name = type.FullName + "." + method.Name;
				// Only [TestMethod] is read in this stub, so [TestInitialize], [ExpectedException]
				// and [Ignore], which MSTest.exe honors, have no effect here.
				if (!method.IsDefined(typeof(TestMethodAttribute), false) || !matches(name, filters, unique))
					continue;
				add(add(add(tests, "value"), "testMethod"), "name").InnerText = name;
				XmlNode result = add(root, "UnitTestResult");
				// A test whose class cannot be created ends with the Error outcome, 0.
				int outcome = 0;
				try
				{
					object test = Activator.CreateInstance(type);
					outcome = 1;
					method.Invoke(test, null);
					outcome = 10;
				}
				catch (TargetInvocationException e)
				{
					if (e.InnerException is AssertInconclusiveException)
						outcome = 4;
					XmlNode errorInfo = add(result, "errorInfo");
					add(errorInfo, "message").InnerText = e.InnerException.Message;
					add(errorInfo, "stackTrace").InnerText = e.InnerException.StackTrace;
				}
				add(add(result, "outcome"), "value__").InnerText = outcome.ToString();
				count++;
			}
		}

		if (count == 0)
		{
			Console.WriteLine("No tests to execute.");
			return 1;
		}
		doc.Save(resultsFile);
		return 0;
	}

	static bool matches(string name, ArrayList filters, bool unique)
	{
		if (filters.Count == 0)
			return true;
		foreach (string filter in filters)
		{
			if (unique ? name == filter : name.StartsWith(filter))
				return true;
		}
		return false;
	}

	static XmlNode add(XmlNode parent, string name)
	{
		return parent.AppendChild(parent.OwnerDocument.CreateElement(name));
	}
}
