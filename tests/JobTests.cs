/*
 * One short test for each job of the plug-in (../shared/JOBS.md), driven the way a cashier drives
 * the front program, asserting on what the EFR received, what was printed, what the store holds
 * and the cash register results.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.EfstaEs;
using Brarovo.Front.Api.EfstaEs.DAL;
using EfrService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EfstaEs.Tests
{
    [Collection("Front")]
    public sealed class JobTests
    {
        private readonly FrontFixture f;

        public JobTests(FrontFixture fixture) => f = fixture;

        private static IStorage Storage => DIContainer.Instance.GetService<IStorage>();

        [Fact]
        public void Job01_LoadRunsTheTrialCheckAndRegistersTheDeviceAndUnloadReleasesIt()
        {
            Assert.Contains("Trial version is active untill", f.LoadOutput);
            Assert.Contains("device EFSTA [ES] created", f.LoadOutput);

            var output = new StringWriter();
            using (var process = f.StartFrontProcess(output, "--terminal \"Till 2\"", "--data", Path.Combine(f.DataDirectory, "Load"), "--efr", "127.0.0.1:" + f.EfrPort))
            {
                process.StandardInput.WriteLine("quit");
                Assert.True(process.WaitForExit(60000));
                process.WaitForExit();
            }
            Assert.Contains("[device] set up: Working", output.ToString());
            Assert.Contains("left registered: 0 factories, 0 processors, 0 document handlers, 0 buttons, 0 resolvers", output.ToString());
        }

        [Fact]
        public void Job02_CultureChangeSetsThePluginsCultures()
        {
            try
            {
                Assert.Contains("culture de-DE, UI culture fr-FR", f.Run("culture de-DE fr-FR"));
            }
            finally
            {
                f.Run("culture");
            }
        }

        [Fact]
        public void Job03_DeviceHasItsDefaultsAndIsStoppedAndStartedWithAudits()
        {
            var n = f.Efr.Journal.Count;
            var output = f.Run("device stop", "device start", "device info");

            Assert.Contains("Working: Running", output);
            Assert.Contains("MaxCachePaymentSum = 3000", output);
            Assert.Contains("PrintReceiptTemplate = Print", output);
            Assert.Equal(new[] { "EFSTA Fiscal Register Stopped", "EFSTA Fiscal Register Started" },
                f.Audits(n).Select(a => (string)a["Dsc"]));
        }

        [Fact]
        public void Job04_OpeningTheShiftIsRegistered()
        {
            f.Run("zreport");
            var n = f.Efr.Journal.Count;
            Assert.Contains("shift #", f.Run("shift open"));

            var shift = f.Receipts(n).Single();
            Assert.Equal("Start of Shift", (string)shift["NF"]);
            Assert.Equal("7", (string)shift["Opr"]);
        }

        [Fact]
        public void Job05_SaleIsRegisteredPrintedAndStored()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;
            var output = f.Run("order new 1", "add Coffee 2 +Milk", "compound Margherita Pepperoni 1 +Cheese",
                "service Delivery 2", "service Pickup", "tips 1.50", "pay cash=50 \"name=Ana Lopez\" nif=B12345674");

            var sale = f.Receipts(n).Single();
            Assert.Equal(new[] { "Coffee", "Milk", "Margherita", "Pepperoni", "Cheese", "Delivery", "Pickup", "Tips" },
                sale["PosA"].Select(p => (string)p["Dsc"]));
            Assert.Equal("19.70", (string)sale["T"]);
            Assert.Equal(new[] { "50.00", "-30.30" }, sale["PayA"].Select(p => (string)p["Amt"]));
            Assert.Equal("B12345674", (string)sale["Ctm"]["TaxId"]);
            Assert.Contains("Original", output);
            Assert.Contains($"document {f.Answers(n).Single()["Fis"]["DN"]},", output);
            Assert.NotNull(Storage.GetPaymentTransaction(f.LastOrder.Id));
            Assert.Equal("B12345674", f.LastOrder.ExternalData["NIF in Portugal"]);
        }

        [Fact]
        public void Job06_RefundAsksForAReasonAndInvertsTheSale()
        {
            f.EnsureShift();
            f.Run("order new 2", "add Paella", "pay");
            var order = f.LastOrder;
            var n = f.Efr.Journal.Count - 1;
            var saleNumber = (string)f.Answers(n).Single()["ESR"]["FN"];

            f.Run($"refund {order.Number}", "", "yes", "Wrong table");

            var refund = f.Receipts(n).Last();
            Assert.Equal("-14.50", (string)refund["T"]);
            Assert.Equal(saleNumber, (string)refund["RFN"]);
            Assert.Equal("Wrong table", (string)refund["Rsn"]);
            Assert.Null(Storage.GetPaymentTransaction(order.Id));
            // Paying the refunded order again answers with the register's data.
            Assert.Contains("[result] cash", f.Run("pay"));
        }

        [Fact]
        public void Job07_GuestBillIsRegisteredPrintedIntoTheBillAndVoidedOnCancel()
        {
            var n = f.Efr.Journal.Count;
            var output = f.Run("order new 3", "add Bread", "bill");

            var bill = f.Answers(n).Single();
            Assert.Null(f.Receipts(n).Single()["PayA"]);
            var guestBill = output.Substring(output.IndexOf("Guest bill, order #", StringComparison.Ordinal));
            Assert.Contains("ATCUD: " + bill["Fis"]["Tag"][0]["Value"], guestBill);
            Assert.NotNull(Storage.GetBillTransaction(f.LastOrder.Id));

            f.Run("bill cancel");
            var voiding = f.Efr.Journal.Last(e => e.Kind == "Void");
            Assert.Equal((string)bill["ESR"]["FN"], (string)JObject.Parse(voiding.Answer)["TraC"]["ESR"]["RFN"]);
            Assert.Null(Storage.GetBillTransaction(f.LastOrder.Id));
        }

        [Fact]
        public void Job08_PayInAndPayOutAreRegisteredAndChangeTheCash()
        {
            f.EnsureShift();
            var cash = f.Cash();
            var n = f.Efr.Journal.Count;
            f.Run("payin 100", "payout 40");

            Assert.Equal(new[] { "100.00", "-40.00" }, f.Receipts(n).Select(r => (string)r["PayA"][0]["Amt"]));
            Assert.All(f.Receipts(n), r => Assert.Equal("Pay", (string)r["NF"]));
            Assert.Equal(cash + 60, f.Cash());
        }

        [Fact]
        public void Job09_XReportIsRegisteredAndPrintedWithTheCash()
        {
            f.EnsureShift();
            var cash = f.Cash();
            var n = f.Efr.Journal.Count;
            var output = f.Run("xreport");

            Assert.Equal("X", (string)f.Receipts(n).Single()["NF"]);
            Assert.Contains("X REPORT", output);
            Assert.Contains($"Cash at start : {cash:0.00}", output);
        }

        [Fact]
        public void Job10_ZReportIsRegisteredAuditedAndPrinted()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;
            var output = f.Run("zreport");
            f.EnsureShift();

            Assert.Equal("Z", (string)f.Receipts(n).First()["NF"]);
            Assert.StartsWith("Cash shift closure #", (string)f.Audits(n).Single()["Dsc"]);
            Assert.Contains("Z REPORT", output);
        }

        [Fact]
        public void Job11_DeviceAnswersDataParametersQueryStatusAndOpensTheDrawer()
        {
            var output = f.Run("device data", "device params", "device query", "device status", "drawer");

            Assert.Matches(@"\[result\] cash [-\d.]+, cashless [-\d.]+, shift \d+", output);
            Assert.Contains("\"IsBillTaskSupported\":true", output);
            Assert.Contains("query info {\"Commands\":[]", output);
            Assert.Contains("status {}", output);
            Assert.Contains("[drawer opened]", output);
        }

        [Fact]
        public void Job12_OrderEventsAreAudited()
        {
            var n = f.Efr.Journal.Count;
            var output = f.Run("order new 4", "add Paella", "add Bread", "send", "add Wine", "delete item 3",
                "delete item 2", "bill", "bill cancel", "split", "delete order");

            Assert.Equal(new[] { 323, 323, 324, 320, 320 }, f.Audits(n).Select(a => (int)a["Code"]));
            Assert.Contains("bill cheque point of sale: Till 1 (Fiscal register 1)", output);
        }

        [Fact]
        public void Job13_UsersAndRestaurantChangesReachTheEfr()
        {
            var n = f.Efr.Journal.Count;
            var typed = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
            f.Run("logoff", "logon Luis", "logon Ana");
            try
            {
                f.Run("restaurant LegalName \"Casa Nueva S.L.\"");
                Assert.Equal("Casa Nueva S.L.", (string)JObject.Parse(new System.Net.WebClient().DownloadString(
                    $"http://127.0.0.1:{f.EfrPort}/cfg"))["Cmp"]["Nam"]);
            }
            finally
            {
                f.Run("restaurant LegalName \"Casa Brava S.L.\"");
            }

            Assert.Equal(new[] { "User Ana Logged Out", "User Luis Logged In", "User Luis Logged Out", "User Ana Logged In", "Store properties changed" },
                f.Audits(n).Take(5).Select(a => (string)a["Dsc"]));
            Assert.All(f.Audits(n), a => Assert.True((DateTime)a["D"] >= typed, $"{a["D"]} is before {typed}"));
        }

        [Fact]
        public void Job14_AuditsAreCachedWhileTheEfrIsDownAndReplayedInOrder()
        {
            var n = f.Efr.Journal.Count;
            f.Efr.Stop();
            try
            {
                f.Run("logoff", "logon Ana");
            }
            finally
            {
                f.Efr.Start(f.EfrPort);
            }
            FrontFixture.WaitFor(() => f.Audits(n).Any(a => (int)a["Code"] == 125), 40);

            Assert.Equal(new[] { 120, 123, 70, 40, 80, 125 }, f.Audits(n).Select(a => (int)a["Code"]));
        }

        [Fact]
        public void Job15_EfrAddressTravelsFromTheMainTerminalToTheOther()
        {
            var otherEfr = new EfrServer();
            var otherPort = FrontFixture.FreePort();
            otherEfr.Start(otherPort);
            var output = new StringWriter();
            try
            {
                using (var process = f.StartFrontProcess(output, "--terminal \"Till 2\"", "--data", Path.Combine(f.DataDirectory, "Till2"), "--efr", "127.0.0.1:" + f.EfrPort))
                {
                    FrontFixture.WaitFor(() => output.ToString().Contains("[device] set up"), 60);
                    f.Run($"device set Port {otherPort}");
                    FrontFixture.WaitFor(() => output.ToString().Contains("SetEfrAddress from Till 1"), 30);
                    // Its own first stop audit went to the default address, so its audits wait in
                    // its cache until a retry reaches the EFR the main terminal gave it.
                    process.StandardInput.WriteLine("logon Luis");
                    FrontFixture.WaitFor(() => otherEfr.Journal.Any(e => e.Request.Contains("User Luis Logged In")), 40);
                    process.StandardInput.WriteLine("quit");
                    Assert.True(process.WaitForExit(60000));
                    process.WaitForExit();
                }
            }
            finally
            {
                f.Run($"device set Port {f.EfrPort}");
                otherEfr.Stop();
            }

            var logon = otherEfr.Journal.Select(e => JObject.Parse(e.Request)["Aud"]).Single(a => (string)a?["Dsc"] == "User Luis Logged In");
            Assert.Equal("Till2", (string)logon["TT"]);
        }

        [Fact]
        public void Job16_ReceiptTemplateGetsTheLogosAndTheGuestBillItsFiscalData()
        {
            var header = Path.Combine(f.DataDirectory, "header.png");
            var footer = Path.Combine(f.DataDirectory, "footer.png");
            File.WriteAllBytes(header, new byte[3]);
            File.WriteAllBytes(footer, new byte[6]);
            string output;
            try
            {
                output = f.Run($"device set HeaderLogoPath {header}", $"device set FooterLogoPath {footer}", "order new 10", "add Bread", "bill");
            }
            finally
            {
                f.Run("device set HeaderLogoPath \"\"", "device set FooterLogoPath \"\"");
            }

            var guestBill = Regex.Match(output, @"----- printed on [^\n]*\n(\[image(.|\n)*?)-----\n").Groups[1].Value;
            Assert.StartsWith("[image, 4 base64 chars]\n", guestBill);
            Assert.EndsWith("\n[image, 8 base64 chars]\n", guestBill);
            Assert.Matches(@"Guest bill, order #\d+(.|\n)*ATCUD: ", guestBill);
        }

        [Fact]
        public void Job17_PrintSwitchKeepsTheNextFiscalChequeFromBeingPrinted()
        {
            f.EnsureShift();
            var button = f.ButtonNumber("Print fiscal cheque");
            Assert.Contains("Print fiscal cheque: off", f.Run("order new 11", "add Bread", $"press {button}"));

            var unprinted = f.Run("pay");
            var printed = f.Run("order new 11", "add Bread", "pay");

            Assert.DoesNotContain("printed on", unprinted);
            Assert.Contains("Print fiscal cheque: on", unprinted);
            Assert.Contains("printed on", printed);
        }

        [Fact]
        public void Job18_ReceiptCopyPrintsTheStoredReceiptCountedAndAudited()
        {
            f.EnsureShift();
            f.Run("order new 1", "add Coffee", "pay");
            var button = f.ButtonNumber("Receipt copy");
            var n = f.Efr.Journal.Count;

            Assert.Contains("Copy - 2a via", f.Run($"press {button}"));
            Assert.Contains("Copy - 3a via", f.Run($"press {button}"));
            Assert.Equal($"Bill duplicate #2 printed for order #{f.LastOrder.Number}", (string)f.Audits(n).First()["Dsc"]);
        }

        [Fact]
        public void Job19_SaftExportOfThePeriodIsSaved()
        {
            f.EnsureShift();
            var n = f.Efr.Journal.Count;
            f.Run("order new 1", "add Coffee", "pay");
            var today = DateTime.Today.ToString("yyyy-MM-dd");

            var output = f.Run($"press {f.ButtonNumber("SAF-T export")}", today, today);

            var path = Regex.Match(output, "saved to (.*)").Groups[1].Value.Trim();
            Assert.Contains((string)f.Answers(n).Single()["ESR"]["FN"], File.ReadAllText(path));
        }
    }
}
