/*
 * Drives IBFMainLib against an in-process FioApiServer and checks the text it returns.
 * FioApiFixture starts the server on a free loopback port with four tokens. xUnit builds the
 * fixture once for the Fio collection and runs that collection's classes one at a time. Each test
 * uses its own token, so one test's movements never reach another's account. Post, Get and Last
 * wrap the library calls and assert that each returns true.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FioApi;
using FIOSender;
using Xunit;

namespace FIOSender.Tests
{
    // One stand-in for the whole run; FIOAPI_URL points at it before IBFMainLib is first used.
    public class FioApiFixture : IDisposable
    {
        public readonly FioApiServer Server;

        public FioApiFixture()
        {
            var prefix = "http://127.0.0.1:" + FreePort() + "/v1/rest/";
            // "nobody" is left out of these tokens so that UnknownTokenGives401 gets the server's
            // 401.
            Server = new FioApiServer(prefix, new[] { "post", "rejected", "period", "last" });
            Server.Start();
            Environment.SetEnvironmentVariable("FIOAPI_URL", prefix);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("Fio")]
    public class FioCollection : ICollectionFixture<FioApiFixture> { }

    [Collection("Fio")]
    public class StandInTests
    {
        private readonly IBFMainLib lib = new IBFMainLib();

        private static string Order(string amount, string date, string message)
        {
            return "<DomesticTransaction><accountFrom>2000000001</accountFrom><currency>CZK</currency><amount>" + amount
                + "</amount><accountTo>1234567890</accountTo><bankCode>0800</bankCode><date>" + date
                + "</date><messageForRecipient>" + message + "</messageForRecipient></DomesticTransaction>";
        }

        private string Post(string token, params string[] orders)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Import><Orders>" + string.Concat(orders) + "</Orders></Import>");
            string response, statusCode;
            // An import whose orders the server rejects still gives true here, and
            // SendPostWithInvalidOrderReportsItAndStoresNothing relies on that.
            Assert.True(lib.SendPost(path, "xml", token, out response, out statusCode));
            File.Delete(path);
            return response;
        }

        private string Get(string token, string from, string to, string format = "xml")
        {
            string response, statusCode;
            Assert.True(lib.SendGet(format, token, DateTime.Parse(from), DateTime.Parse(to), out response, out statusCode));
            return response;
        }

        private string Last(string token)
        {
            string response, statusCode;
            Assert.True(lib.SendGetLast("csv", token, out response, out statusCode));
            return response;
        }

        [Fact]
        public void SendPostOfValidOrdersReportsSuccess()
        {
            var response = Post("post", Order("100.50", "2026-12-01", "Platba za zboží"), Order("20", "2026-12-02", "Nájem"));
            // The expected text lays the server's XML out as [section] lines with key=value
            // entries joined by \r\n, and then gives the whole XML after xml=.
            Assert.StartsWith("[result]\r\nerrorCode=0\r\nidInstruction=", response);
            // Both orders pass, so [ordersDetails] stays empty, because the assertions expect only
            // the messages of failed orders there.
            Assert.Contains("\r\nstatus=ok\r\nmessage=OK||\r\n[ordersDetails]\r\n[responseImport]\r\nxml=<responseImport>", response);
            Assert.Contains("<status>ok</status>", response.Substring(response.IndexOf("xml=")));
        }

        [Fact]
        public void SendPostWithInvalidOrderReportsItAndStoresNothing()
        {
            // Order 2 has a negative amount, so the server marks the whole import as an error and
            // stores neither order.
            var response = Post("rejected", Order("10", "2026-12-01", "A"), Order("-5", "2026-12-01", "B"));
            Assert.Contains("[result]\r\nerrorCode=1\r\nstatus=error\r\n", response);
            Assert.Contains("[ordersDetails]\r\nmessage2=Order 2: amount must be positive||\r\n[responseImport]", response);
            Assert.DoesNotContain("message1=", response);
            Assert.DoesNotContain("<Transaction>", Get("rejected", "2000-01-01", "2100-01-01"));
        }

        [Fact]
        public void SendGetListsTheImportedMovementsOfThePeriod()
        {
            // The orders are dated 12-01, 12-05 and 12-20, and the period is 12-01 to 12-05. Both
            // ends are inclusive, so only the first two come back, with amounts negated and given
            // two decimals (20 becomes -20.00).
            Post("period", Order("100.50", "2026-12-01", "Žluťoučký kůň"), Order("20", "2026-12-05", "B"), Order("7", "2026-12-20", "C"));
            var xml = Get("period", "2026-12-01", "2026-12-05");
            Assert.Contains("<amount>-100.50</amount>", xml);
            Assert.Contains("<message>Žluťoučký kůň</message>", xml);
            Assert.Contains("<amount>-20.00</amount>", xml);
            Assert.DoesNotContain("-7.00", xml);
            // Czech text must survive the round trip from the UTF-8 file through the upload and
            // both formats. The ids are 1 and 2 because this token's account started empty.
            Assert.Equal("id;date;amount;currency;accountTo;bankCode;message\n"
                + "1;2026-12-01;-100.50;CZK;1234567890;0800;Žluťoučký kůň\n2;2026-12-05;-20.00;CZK;1234567890;0800;B\n",
                Get("period", "2026-12-01", "2026-12-05", "csv"));
        }

        [Fact]
        public void SendGetLastFollowsTheMark()
        {
            Post("last", Order("1", "2026-12-01", "early"), Order("2", "2026-12-10", "late"));
            // The mark starts at 0, so the first call returns the header plus ids 1 and 2 (three
            // lines) and moves the mark to 2. The second call returns only the header.
            Assert.Equal(3, Last("last").Split('\n').Count(l => l != ""));
            Assert.Equal(1, Last("last").Split('\n').Count(l => l != ""));
            string response, statusCode;
            // The latest movement dated on or before 2026-12-05 is id 1, so the mark becomes 1 and
            // the next Last returns only id 2.
            Assert.True(lib.SendGetSetLastDate(new DateTime(2026, 12, 5), "last", out response, out statusCode));
            var rows = Last("last");
            Assert.Contains(";late", rows);
            Assert.DoesNotContain(";early", rows);
        }

        [Fact]
        public void UnknownTokenGives401()
        {
            string response, statusCode;
            Assert.False(lib.SendGet("xml", "nobody", DateTime.Today, DateTime.Today, out response, out statusCode));
            Assert.Equal("401", statusCode);
        }
    }
}
