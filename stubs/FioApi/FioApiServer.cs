// Stand-in for the Fio bank API server: keeps each token's account in memory and answers the
// import/, periods/, last/ and set-last-date/ requests that FIOSender.IBFMainLib sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace FioApi
{
    public class FioApiServer
    {
        private class Movement
        {
            public int Id;
            public DateTime Date;
            public decimal Amount;
            public string Currency, AccountTo, BankCode, Message;
        }

        private class Account
        {
            public readonly List<Movement> Movements = new List<Movement>();
            public int Mark;
        }

        private class HttpError : Exception
        {
            public readonly int Status;
            public HttpError(int status, string text) : base(text) { Status = status; }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;
        private readonly Dictionary<string, Account> accounts;
        private int lastInstruction;

        public FioApiServer(string prefix, IEnumerable<string> tokens)
        {
            listener.Prefixes.Add(prefix);
            basePath = new Uri(prefix).AbsolutePath;
            accounts = tokens.ToDictionary(t => t, t => new Account());
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string type = "text/plain", body;
                try
                {
                    body = Handle(context.Request, ref type);
                    context.Response.StatusCode = 200;
                }
                catch (HttpError error)
                {
                    body = error.Message;
                    context.Response.StatusCode = error.Status;
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = type + "; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Handle(HttpListenerRequest request, ref string type)
        {
            var path = request.Url.AbsolutePath;
            var parts = path.StartsWith(basePath) ? path.Substring(basePath.Length).Split('/') : new string[0];
            string route = parts.Length > 0 ? request.HttpMethod + " " + parts[0] + "/" + parts.Length : "";
            // The Fio API refuses a request with the same token that comes too soon after the
            // previous one and answers 409. This stub answers every request at once.
            switch (route)
            {
                case "POST import/2":
                    type = "text/xml";
                    return Import(AccountOf(request.QueryString["token"]), request);
                case "GET periods/5":
                    var account = AccountOf(parts[1]);
                    DateTime from = DateOf(parts[2]), to = DateOf(parts[3]);
                    return Statement(account.Movements.Where(m => m.Date >= from && m.Date <= to), parts[4], ref type);
                case "GET last/3":
                    account = AccountOf(parts[1]);
                    var text = Statement(account.Movements.Where(m => m.Id > account.Mark), parts[2], ref type);
                    account.Mark = account.Movements.Count;
                    return text;
                case "GET set-last-date/4":
                    account = AccountOf(parts[1]);
                    var date = DateOf(parts[2]);
                    account.Mark = account.Movements.Where(m => m.Date <= date).Select(m => m.Id).DefaultIfEmpty(0).Max();
                    return "";
            }
            throw new HttpError(404, "Not found: " + path);
        }

        private Account AccountOf(string token)
        {
            Account account;
            if (token == null || !accounts.TryGetValue(token, out account))
                throw new HttpError(401, "Unknown token");
            return account;
        }

        private static bool TryDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out date);
        }

        private static DateTime DateOf(string text)
        {
            DateTime date;
            if (!TryDate(text, out date))
                throw new HttpError(400, "Date is not yyyy-MM-dd: " + text);
            return date;
        }

        private static string Statement(IEnumerable<Movement> movements, string file, ref string type)
        {
            var list = movements.OrderBy(m => m.Date).ThenBy(m => m.Id).ToList();
            if (file == "transactions.xml")
            {
                type = "text/xml";
                return new XElement("AccountStatement", list.Select(m => new XElement("Transaction",
                    new XElement("id", m.Id), new XElement("date", m.Date.ToString("yyyy-MM-dd", Inv)),
                    new XElement("amount", m.Amount.ToString("0.00", Inv)), new XElement("currency", m.Currency),
                    new XElement("accountTo", m.AccountTo), new XElement("bankCode", m.BankCode),
                    new XElement("message", m.Message)))).ToString();
            }
            if (file == "transactions.csv")
            {
                type = "text/csv";
                return string.Join("\n", new[] { "id;date;amount;currency;accountTo;bankCode;message" }.Concat(list.Select(m =>
                    string.Join(";", m.Id, m.Date.ToString("yyyy-MM-dd", Inv), m.Amount.ToString("0.00", Inv),
                        m.Currency, m.AccountTo, m.BankCode, m.Message)))) + "\n";
            }
            // Only xml and csv are produced here. The Fio API also serves other statement formats,
            // such as json, which this stub rejects with 400.
            throw new HttpError(400, "Format is not xml or csv: " + file);
        }

        private string Import(Account account, HttpListenerRequest request)
        {
            var orders = ReadOrders(request);
            var messages = new List<string>();
            var details = new XElement("ordersDetails");
            var movements = new List<Movement>();
            for (int n = 1; n <= orders.Count; n++)
            {
                Func<string, string> field = name => ((string)orders[n - 1].Element(name) ?? "").Trim();
                decimal amount;
                DateTime date;
                var failed = new List<string>();
                if (!decimal.TryParse(field("amount"), NumberStyles.Number, Inv, out amount) || amount <= 0)
                    failed.Add("amount must be positive");
                if (field("accountTo") == "")
                    failed.Add("accountTo must not be empty");
                if (!Regex.IsMatch(field("currency"), "^[A-Za-z]{3}$"))
                    failed.Add("currency must be three letters");
                if (!TryDate(field("date"), out date))
                    failed.Add("date must be yyyy-MM-dd");
                var texts = failed.Select(f => "Order " + n + ": " + f).ToList();
                messages.AddRange(texts);
                details.Add(new XElement("detail", new XAttribute("id", n), new XElement("messages", texts.Count == 0
                    ? new[] { new XElement("message", new XAttribute("errorCode", 0), "OK") }
                    : texts.Select(t => new XElement("message", new XAttribute("errorCode", 1), t)).ToArray())));
                movements.Add(new Movement
                {
                    Date = date, Amount = -amount, Currency = field("currency"), AccountTo = field("accountTo"),
                    BankCode = field("bankCode"), Message = field("messageForRecipient")
                });
            }
            var result = new XElement("result", new XElement("errorCode", messages.Count == 0 ? 0 : 1));
            if (messages.Count == 0)
            {
                foreach (var movement in movements)
                {
                    movement.Id = account.Movements.Count + 1;
                    account.Movements.Add(movement);
                }
                result.Add(new XElement("idInstruction", ++lastInstruction), new XElement("status", "ok"), new XElement("message", "OK"));
            }
            else
            {
                result.Add(new XElement("status", "error"), messages.Select(m => new XElement("message", m)));
            }
            return new XElement("responseImport", result, details).ToString(SaveOptions.DisableFormatting);
        }

        // The file is the multipart part named "file"; the body is read as Latin-1 so that bytes keep their values.
        private static List<XElement> ReadOrders(HttpListenerRequest request)
        {
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            string body;
            using (var reader = new StreamReader(request.InputStream, latin1))
                body = reader.ReadToEnd();
            var match = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (request.QueryString["type"] != "xml" || !match.Success)
                throw new HttpError(400, "Upload is not an xml file in multipart/form-data");
            var boundary = "--" + match.Groups[1].Value;
            foreach (var part in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int start = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (start < 0 || !Regex.IsMatch(part.Substring(0, start), "\\bname=\"file\""))
                    continue;
                try
                {
                    using (var stream = new MemoryStream(latin1.GetBytes(part.Substring(start + 4, part.Length - start - 6))))
                        return XDocument.Load(stream).Element("Import").Element("Orders").Elements().ToList();
                }
                catch (Exception)
                {
                    break;
                }
            }
            throw new HttpError(400, "Upload cannot be read as <Import><Orders>");
        }
    }
}
