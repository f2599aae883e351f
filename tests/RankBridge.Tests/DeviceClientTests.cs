/*
 * Checks that DeviceClient refuses work until a device is paired: after Forget, Settings throws
 * DEVICE_REQUIRED, QueueIfPaired returns false even for a valid read, and Connect throws
 * HDT_ACCOUNT_REGION_REQUIRED once the account id is cleared.
 */
using System;
using System.Threading.Tasks;
using HearthMirror;
using HearthMirror.Objects;
using Newtonsoft.Json.Linq;
using RankBridge;
using Xunit;

namespace RankBridge.Tests
{
    public class DeviceClientTests
    {
        [Fact]
        public async Task UnpairedCallsAreRefused()
        {
            await DeviceClient.Forget();
            Assert.False(DeviceClient.Paired);
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceClient.Settings("account", new JObject()));
            Assert.Equal("DEVICE_REQUIRED", e.Message);
            // Game supplies a valid account and region, so the false result below can only come
            // from being unpaired.
            HdtReaderTests.Game();
            Assert.False(await DeviceClient.QueueIfPaired(HdtReader.Read("RECHECK"), null));
            Reflection.Client.AccountId = null;
            e = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceClient.Connect());
            Assert.Equal("HDT_ACCOUNT_REGION_REQUIRED", e.Message);
        }
    }
}
