/*
 * Checks the SOAP SMS client against a gateway that the class fixture starts once and shares with
 * every test in the class. Each test gets a client bound to the loopback address at the gateway's
 * port. The gateway reports results as strings: a message id from SendSMS, "0" as the status of a
 * sent message, and negative codes for failures.
 */
using System;
using System.ServiceModel;
using SMSFunctions.SMSGateWayServerWR;
using Xunit;

namespace UMS.Tests
{
    public sealed class SmsGatewayFixture : IDisposable
    {
        readonly StandIn gateway = new StandIn("SmsGateway", "ums", "secret");
        /// <summary>
        /// Each access creates a new client, and each test class instance reads it once in its
        /// constructor.
        /// </summary>
        public SMSServicesSoapClient Client => new SMSServicesSoapClient(new BasicHttpBinding(), new EndpointAddress($"http://127.0.0.1:{gateway.Port}/"));
        public void Dispose() => gateway.Dispose();
    }

    public class SmsGatewayTests : IClassFixture<SmsGatewayFixture>
    {
        readonly SMSServicesSoapClient client;
        public SmsGatewayTests(SmsGatewayFixture fixture) => client = fixture.Client;

        [Fact]
        public void SendSMS_ReturnsIdsWhoseStatusCanBeRead()
        {
            string first = client.SendSMS("ums", "secret", "+4512345678", "Your password is <b>Tree42</b>");
            string second = client.SendSMS("ums", "secret", "87654321", "Velkommen på skolen");
            Assert.NotEqual(first, second);
            // Both ids come back with status "0", which shows that either phone format is
            // accepted.
            Assert.Equal("0", client.GetSMSErrorCode("ums", "secret", first));
            Assert.Equal("0", client.GetSMSErrorCode("ums", "secret", second));
            // A message id the gateway never issued gives "-3".
            Assert.Equal("-3", client.GetSMSErrorCode("ums", "secret", "999999"));
        }

        [Fact]
        public void WrongPasswordOrPhoneNumber_GivesErrorCodes()
        {
            // A wrong password gives "-1" from both calls, and a phone number with a dash gives
            // "-2".
            Assert.Equal("-1", client.SendSMS("ums", "wrong", "+4512345678", "Hi"));
            Assert.Equal("-2", client.SendSMS("ums", "secret", "1234-5678", "Hi"));
            Assert.Equal("-1", client.GetSMSErrorCode("ums", "wrong", "1"));
        }
    }
}
