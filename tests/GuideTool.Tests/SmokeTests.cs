using Xunit;
namespace GuideTool.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void GetGuid()
		{
			using (Session s = new Session()) {
				s.Call("getGUID");
				Assert.Contains("SetReturnValue <string>", s.Expect("</string>"));
				Assert.Equal("GuideTool - [form.xdp]", s.App.Text);
			}
		}
	}
}
