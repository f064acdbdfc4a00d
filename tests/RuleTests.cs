/*
 * Tests of the rules the jobs rest on: the receipt's payments, the refund's inversion and tax
 * array, the invoice limit and NIF check, the retried-cheque check, the tax check, the offline
 * cache, CheckError's message, the result's numbers, the rendered text's directives, the settings
 * readers' defaults and the TL/TT names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.EfstaEs;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.Services;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.Services.FormatDocument;
using Brarovo.Front.Api.EfstaEs.Services.TransactionFactory;
using Brarovo.Front.Api.Exceptions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EfstaEs.Tests
{
    [Collection("Front")]
    public sealed class RuleTests
    {
        /// <summary>
        /// The fixture is shared by every test class in the xUnit "Front" collection, so those
        /// tests run one at a time against the same fixture. Any setting a test changes must be put
        /// back, as the finally blocks below do.
        /// </summary>
        private readonly FrontFixture f;

        public RuleTests(FrontFixture fixture) => f = fixture;

        [Fact]
        public void PaymentsCarryTheirFiscalGroupsAndTheChange()
        {
            f.EnsureShift();
            // n is the journal's length before the run. Receipts(n) and Answers(n) take it as
            // their starting point, so the assertions see only what this test added.
            var n = f.Efr.Journal.Count;
            f.Run("order new 1", "add Paella", "pay cash=10 card=5");

            var payments = f.Receipts(n).Single()["PayA"];
            // Paella costs 14.50 here: 10 cash plus 5 card is 15.00, which leaves change of 0.50.
            // The change is sent as a negative payment with its own group, after the two real
            // payments.
            Assert.Equal(new[] { "10.00/NU", "5.00/CC", "-0.50/change" }, payments.Select(p => $"{p["Amt"]}/{p["PayG"]}"));
        }

        [Fact]
        public void RefundInvertsTheLinesAndTakesTheTaxOutOfThemPerTaxGroup()
        {
            f.EnsureShift();
            f.Run("order new 2", "add Wine", "add Bread", "pay");
            var n = f.Efr.Journal.Count;
            f.Run($"refund {f.LastOrder.Number}", "Broken glass");

            var refund = f.Receipts(n).Single();
            // A refund negates each line's quantity, so one Wine and one Bread become -1.000 each.
            Assert.Equal(new[] { "-1.000", "-1.000" }, refund["PosA"].Select(p => (string)p["Qty"]));
            // Tax is taken out of gross amounts per group. For group A, 3.50 / 1.21 = 2.89 net,
            // which leaves 0.61 tax. For group E, 1.20 / 1.04 = 1.15 net, which leaves 0.05 tax.
            // All values are negated for the refund.
            Assert.Equal(new[] { "A 21 -0.61 -2.89 -3.50", "E 4 -0.05 -1.15 -1.20" },
                refund["TaxA"].Select(t => $"{t["TaxG"]} {t["Prc"]} {t["TAmt"]} {t["Net"]} {t["Amt"]}"));
        }

        [Fact]
        public void RefundOfAnOrderOfAClosedShiftIsBuiltFromTheStoredSale()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;
            // The zreport closes the shift and a new one is opened. The refund therefore has to
            // come from the stored sale rather than from the current shift.
            f.Run("order new 3", "add Coffee", "add Bread", "add Coffee 2", "pay", "zreport", "shift open");
            var order = f.LastOrder;

            f.Run($"refund {order.Number}", "Closed by mistake");

            // The sale is the first answer whose ESR has lines. The refund's RFN must point at
            // that sale's FN.
            var sale = f.Answers(n).First(a => a["ESR"]["PosA"] != null);
            var refund = f.Receipts(n).Last();
            Assert.Equal((string)sale["ESR"]["FN"], (string)refund["RFN"]);
            // The two Coffee additions come back as one line of quantity 3 (3 × 1.80 = 5.40),
            // listed before Bread.
            Assert.Equal(new[] { "Coffee -5.40 -3.000", "Bread -1.20 -1.000" }, refund["PosA"].Select(p => $"{p["Dsc"]} {p["Amt"]} {p["Qty"]}"));
            // Once the refund is done, no payment transaction for the order is expected to remain
            // in storage.
            Assert.Null(DIContainer.Instance.GetService<IStorage>().GetPaymentTransaction(order.Id));
        }

        [Fact]
        public void AboveTheInvoiceLimitTheSaleNeedsCustomerDetailsWithAValidNif()
        {
            f.EnsureShift();
            // Lowering the limit to 10 puts the 14.50 Paella above it.
            f.Run("device set MaxCachePaymentSum 10", "order new 4", "add Paella");
            var n = f.Efr.Journal.Count;
            try
            {
                // Paying without customer details fails, and paying with the malformed NIF fails.
                // Neither attempt may reach the journal.
                Assert.Contains("[error] ArgumentNullException: Above this sum", f.Run("pay"));
                Assert.Contains("[error] PaymentActionFailedException: The customer's NIF is not valid", f.Run("pay \"name=Ana Lopez\" nif=X-1"));
                Assert.Empty(f.Receipts(n));

                // With a name and a NIF that passes the check, the sale goes through and is
                // registered with document type INVOICE.
                f.Run("pay \"name=Ana Lopez\" nif=B12345674");
                Assert.Equal("INVOICE", (string)f.Receipts(n).Single()["DT"]);
            }
            finally
            {
                f.Run("device set MaxCachePaymentSum 3000");
            }
        }

        [Fact]
        public void TaxPayerNumberHoldsTwoToTwelveDigits()
        {
            // These four cases show that the letter and the dash are not counted. One digit fails,
            // two and twelve digits pass, and thirteen fails.
            Assert.False(OrderManager.CheckTaxPayerNum("B-1"));
            Assert.True(OrderManager.CheckTaxPayerNum("B-12"));
            Assert.True(OrderManager.CheckTaxPayerNum("123456789012"));
            Assert.False(OrderManager.CheckTaxPayerNum("1234567890123"));
        }

        [Fact]
        public void RetriedChequeThatWentThroughIsNotRegisteredAgain()
        {
            f.EnsureShift();
            f.Run("order new 1", "add Bread", "pay");
            var n = f.Efr.Journal.Count;

            // Retrying an order that was already paid still reports the cash result but adds no
            // receipt.
            Assert.Contains("[result] cash", f.Run("retry"));
            Assert.Empty(f.Receipts(n));
        }

        [Fact]
        public void PrepaymentIsNotRegistered()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;

            // A prepayment returns a result but is never registered with the EFR.
            Assert.Contains("[result] cash", f.Run("order new 1", "add Bread", "pay prepayment"));
            Assert.Empty(f.Receipts(n));
        }

        [Fact]
        public void ProductWithoutTaxCategoryStopsTheChequeAndTheBill()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;

            // The error lists the names of the products that have no tax category, one per line
            // after the heading.
            Assert.Matches(@"\[error\] PaymentActionFailedException: \nNo tax category is set for these products:\nVoucher",
                f.Run("order new 1", "add Voucher", "pay"));
            // The bill hits the same check. It shows a popup and also the text about the bill not
            // arriving in time.
            var bill = f.Run("bill");
            Assert.Contains("[popup] Error: \nNo tax category", bill);
            Assert.Contains("did not arrive in time", bill);
            Assert.Empty(f.Receipts(n));
        }

        [Fact]
        public void LeftOverCacheIsResentAtStartAndSyncEndedIsCachedWhenItFails()
        {
            var storage = DIContainer.Instance.GetService<IStorage>();
            var transactionFactory = DIContainer.Instance.GetService<ITransactionFactory>();
            // The fake EFR answers every audit except SyncEnded, which throws the way an
            // unreachable EFR would.
            var efr = new FakeEfr { FailingAudit = AuditEvent.SyncEnded.Description };
            // This logon audit is already in the cache before the service starts, so startup has
            // something to resend.
            storage.CacheOperation(transactionFactory.CreateAudit(AuditEvent.UserLogon, null, "Ana"));

            var cached = new List<string>();
            // Disposing the service at the end of the using block ends its work before the cache
            // is read back here.
            using (new CacheService(storage, transactionFactory, efr))
            {
                // The wait ends once two operations sit in the cache, or when the limit of 10 runs
                // out.
                FrontFixture.WaitFor(() =>
                {
                    using (var context = new PluginDbContext())
                        return context.CachedOperations.Count() == 2;
                }, 10);
            }
            Brarovo.Front.Api.EfstaEs.DAL.Entities.CachedOperationEntityItem cachedOperation;
            // This loop drains the cache oldest first and removes each entry, so the shared
            // storage is left empty for later tests.
            while ((cachedOperation = storage.GetFirstCachedOperation()) != null)
            {
                cached.Add(cachedOperation.OperationData.DeserializeFromJson<Audit>().Dsc);
                storage.RemoveCachedOperation(cachedOperation.Index);
            }

            // The audits must be sent in this order: restored, sync start, the leftover logon,
            // then sync end. SyncEnded is recorded even though it fails.
            Assert.Equal(new[] { AuditEvent.ConnectionRestored.Description, AuditEvent.SyncStarted.Description, "User Ana Logged In", AuditEvent.SyncEnded.Description },
                efr.Audits);
            // After the failure, the lost connection and the unsent SyncEnded go back into the
            // cache in that order.
            Assert.Equal(new[] { AuditEvent.ConnectionLost.Description, AuditEvent.SyncEnded.Description }, cached);
        }

        [Fact]
        public void CheckErrorShowsTheUserMessageElseTheDebugLineOfTheCodeElseAGenericText()
        {
            var api = new EfstaAPIService(DIContainer.Instance.GetService<IConfigService>());
            // This helper expects CheckError to throw a DeviceException and returns that
            // exception's message.
            string Message(Result result) => Assert.Throws<DeviceException>(() => api.CheckError(result)).Message;

            // A user message takes precedence over everything else.
            Assert.Equal("Shift closed", Message(new Result { ResultCode = ResultCode.BAD, UserMessage = "Shift closed" }));
            // With no user message, the debug line whose code before '#' equals the error code
            // supplies the text.
            Assert.Equal("Incorrect sequence", Message(new Result
            {
                ResultCode = ResultCode.BAD,
                ErrorCode = new JValue("20008"),
                DebugMessage = new List<string> { "11001#Debug", "20008#Incorrect sequence" }
            }));
            // A result with neither message falls back to the generic text.
            Assert.Equal("The data exchange with the EFR failed.", Message(new Result { ResultCode = ResultCode.NO }));
            // Here ErrorCode is an array. The warning whose comma-separated code list matches it
            // supplies the message.
            var codes = JsonWrapper.DeserializeFromJson<Result>("{\"RC\":\"BAD\",\"ErrorCode\":[\"20008\",\"20009\"],\"Warning\":[\"20008, 20009#Storage damaged\"]}");
            Assert.Equal("Storage damaged", Message(codes));
            // An OK result does not throw, even when it carries a message.
            api.CheckError(new Result { ResultCode = ResultCode.OK, UserMessage = "Paper low" });
        }

        [Fact]
        public void ResultCarriesTheDocumentNumberFromAtcudAndTheBillNumberFromTheReference()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;
            // The bill is answered first and the payment second, which is why answers[0] is the
            // bill and answers[1] the document.
            var output = f.Run("order new 1", "add Paella", "bill", "pay");

            var answers = f.Answers(n);
            Assert.Contains($"document {answers[1]["Fis"]["DN"]}, bill {answers[0]["Fis"]["DN"]},", output);
        }

        [Fact]
        public void RenderedDirectivesStyleTheNextLineOnlyAndTheCopyRelabelsTheFirstOriginal()
        {
            var generator = new PrintDocumentGenerator(new FakeEfr { Rendered = "@h2\nCasa\n@small\nfine\n@qr\ncode\n@hr\n@i\nOriginal\n\nOriginal" });

            var document = generator.GetDocument();
            // Copy number 2 is what turns the first "Original" into "Copy - 2a via".
            generator.UpdateBodyContent(2, document);

            // Each directive styles only the line after it, so "fine" is f0 and "Casa" alone is
            // f1. The blank line yields no element, and the second "Original" keeps its text.
            Assert.Equal(new[] { "f1:Casa", "f0:fine", "qrcode:code", "left:Copy - 2a via", "np:", "left:Original" },
                document.Markup.Elements().Select(e => $"{e.Name}:{e.Value}"));
        }

        [Fact]
        public void SettingsReadersFallBackToTheirDefaults()
        {
            // The Port entry has no value, so every reader, the port included, must return its
            // default.
            var settings = new CashRegisterSettings { Settings = new List<DeviceSetting> { new DeviceNumberSetting { Name = "Port" } } };

            Assert.Equal("localhost", settings.GetHost());
            Assert.Equal(5618, settings.GetPort());
            Assert.Equal(3000m, settings.GetMaxCachePaymentSum());
            Assert.Equal(5, settings.GetGuestBillPrintTimeout());
            Assert.Equal("Print", settings.GetPrintReceiptTemplateSettings());
            Assert.Equal("", settings.GetHeaderLogoPath());
        }

        [Fact]
        public void TransactionLocationAndTerminalAreTheirNamesWithoutSpaces()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;
            // This pay-in runs with the valid department code and is the one receipt the final
            // assertion reads.
            f.Run("payin 1");
            try
            {
                // A department code that is a single space becomes empty once spaces are removed.
                // The EFR then reports TL as missing and registers nothing.
                Assert.Contains("[error] DeviceException: Missing mandatory field(s): TL", f.Run("restaurant DepartmentCode \" \"", "payin 1"));
            }
            finally
            {
                // The department code is restored even if the assertion fails, because the fixture
                // is shared.
                f.Run("restaurant DepartmentCode \"MAD 01\"");
            }

            var payIn = f.Receipts(n).Single();
            // "MAD 01" is sent with its space removed.
            Assert.Equal("MAD01/Till1", $"{payIn["TL"]}/{payIn["TT"]}");
        }

        /// <summary>
        /// An EFR that answers audits (failing the one named) and renders the given text.
        /// </summary>
        private sealed class FakeEfr : IEfstaAPIService
        {
            /// <summary>
            /// This is the Dsc of the audit that SendAudit rejects. When it is null, only an audit
            /// with a null Dsc would fail.
            /// </summary>
            public string FailingAudit { get; set; }
            public string Rendered { get; set; }
            /// <summary>
            /// Every audit is recorded in order before the failure check, so the failing one is
            /// listed too.
            /// </summary>
            public List<string> Audits { get; } = new List<string>();

            public RootAuditCompletion SendAudit(Audit audit)
            {
                Audits.Add(audit.Dsc);
                if (audit.Dsc == FailingAudit)
                    throw new WebException("EFR unreachable");
                return new RootAuditCompletion { AuditC = new AuditCompletion { Result = new Result { ResultCode = ResultCode.OK } } };
            }

            public string Render() => Rendered;
            public EfrState GetEfrState(bool logFullInfo = true) => new EfrState();
            public void CheckError(Result result) { }
            /// <summary>
            /// The operations these tests never use throw, so any unexpected call fails the test.
            /// </summary>
            public RootTransactionCompletion Register(Transaction tra) => throw new NotSupportedException();
            public RootTransactionCompletion RegisterVoid(TransactionCompletion tra) => throw new NotSupportedException();
            public string LastTransactions() => throw new NotSupportedException();
            public byte[] GetSAFTReport(DateTime dateFrom, DateTime dateTill, string rn = null) => throw new NotSupportedException();
            public Configuration GetCurrentConfiguration() => throw new NotSupportedException();
            public ConfigurationCompletion Reconfigure(Configuration cfg) => throw new NotSupportedException();
        }
    }
}
