// The sample that the tests hand to the runner.
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Sample
{
	[TestClass]
	public class Calc
	{
		/// <summary>
		/// Four is not a test; a test hands this property to RunMember to check that a member that
		/// is neither a type nor a method gives Error.
		/// </summary>
		public int Four
		{
			get { return 4; }
		}

		[TestMethod]
		public void Adds()
		{
			Assert.AreEqual(4, 2 + 2);
		}

		[TestMethod]
		public void AddsTwice()
		{
			Assert.AreEqual(6, 2 + 2 + 2);
		}
	}

	[TestClass]
	public class CalcExtra
	{
		[TestMethod]
		public void Fails()
		{
			Assert.Fail("broken");
		}

		[TestMethod]
		public void Unsure()
		{
			// Assert.Inconclusive is expected to come back from the runner as Skipped rather than
			// Failed.
			Assert.Inconclusive("not known");
		}
	}

	[TestClass]
	public class NoSetup
	{
		/// <summary>
		/// Because construction throws, Runs never executes, yet the tests expect it reported as
		/// Failed.
		/// </summary>
		public NoSetup()
		{
			throw new InvalidOperationException("no setup");
		}

		[TestMethod]
		public void Runs()
		{
		}
	}
}

namespace SampleMore
{
	[TestClass]
	public class Other
	{
		[TestMethod]
		public void Passes()
		{
		}
	}
}
