using Xunit;
public class SmokeTests { [Fact] public void Works() { Assert.Equal(278u, (uint)ReqRespDNClient.Request.RequestCode.rrSetCustomInfo); } }
