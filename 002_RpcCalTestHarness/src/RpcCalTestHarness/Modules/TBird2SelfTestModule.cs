using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBird2SelfTest
{
	/// <summary>
	/// The self-test module the harness serves as operation type 0. It holds no operations of its
	/// own, so its lists are empty.
	/// </summary>
	[DesignerCategory("Code")]
	public class TBird2SelfTestModule : TmrCalTestModule
	{
	}
}
