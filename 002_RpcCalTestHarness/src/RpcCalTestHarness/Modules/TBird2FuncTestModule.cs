using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBird2FuncTest
{
	/// <summary>
	/// The functional-test module the harness serves as operation type 2. It holds no operations
	/// of its own, so its lists are empty.
	/// </summary>
	[DesignerCategory("Code")]
	public class TBird2FuncTestModule : TmrCalTestModule
	{
	}
}
