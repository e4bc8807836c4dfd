// One test a job: its scenario run through the example's host, as the application server runs it.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Every test goes through the static DataStore and one database. Parallel runs are disabled
    /// for the assembly so that two scenarios never interleave.
    /// </summary>
    public class JobTests
    {
        internal static JsonNode Run(string job, Action<JsonNode> change = null)
        {
            // Scenario files are read from a "scenarios" folder relative to the working directory
            // and named after the job.
            JsonNode scenario = JsonNode.Parse(File.ReadAllText(Path.Combine("scenarios", job + ".json")));
            // The change callback edits the parsed scenario before it runs, so one file can serve
            // several cases.
            change?.Invoke(scenario);
            // With case-insensitive names, a lookup such as "FBILLNO" finds the column whatever
            // case the database returns it in.
            return JsonNode.Parse(Host.Run(scenario.ToJsonString()), new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        }

        [Fact]
        public void CGSLChangeBillNoRenamesStockIssuesAfterTheirStockReceipt()
        {
            JsonNode issues = Run("CGSLChangeBillNo")["tables"]["T_STK_MISDELIVERY"];
            // Each issue's bill number is its receipt's number followed by "_1".
            Assert.Equal("CGRK0001_1", (string)issues[0]["FBILLNO"]);
            Assert.Equal("CGRK0002_1", (string)issues[1]["FBILLNO"]);
        }

        [Fact]
        public void CGSLConvertPlugInNumbersTheIssueAfterTheStockReceipt()
        {
            Assert.Equal(new[] { "CGRK0001_1", "CGRK0002_1" }, Run("CGSLConvertPlugIn")["bills"].AsArray().Select(bill => (string)bill["BillNo"]));
        }

        [Fact]
        public void FbfpjApprovalWritesTheEvaluationOntoTheSupplier()
        {
            JsonNode outcome = Run("FbfpjApproval");
            JsonNode supplier = outcome["tables"]["t_bd_supplier"][0];
            // ToString turns numbers and strings alike into text, so one string array checks all
            // five columns.
            Assert.Equal(new[] { "B", "B", "100", "100", "3" }, new[] { "FTTZT_QX", "FFORBIDSTATUS", "FTTR_QX", "FFORBIDERID", "F_QX_COMTYPE" }.Select(key => supplier[key].ToString()));
            Assert.NotNull(supplier["FTTRQ_QX"]);
            Assert.NotNull(supplier["FFORBIDDATE"]);
            Assert.Equal("A", (string)outcome["tables"]["t_bd_supplier"][1]["FTTZT_QX"]);
            // The third supplier's status column is still null after the run.
            Assert.Null(outcome["tables"]["t_bd_supplier"][2]["FTTZT_QX"]);
            Assert.Equal("3", (string)outcome["tables"]["t_BD_SupplierBase"][0]["F_QX_COMTYPE"]);
            Assert.Equal("1", (string)outcome["tables"]["t_BD_SupplierBase"][1]["F_QX_COMTYPE"]);
        }

        [Theory]
        [InlineData("FbzbsqApproval", 15, 25, 3, 17)]
        [InlineData("FbzbsqCounterAudit", 10, 30, 0, 20)]
        public void FbzbsqMovesTheAppliedQuantitiesOnTheBZBList(string job, decimal sub501, decimal noSub501, decimal sub502, decimal noSub502)
        {
            JsonNode lists = Run(job)["forms"]["QX_PM_ReviewDeviceList"];
            JsonNode entries = lists[0]["FEntity"];
            // The six values are SubQty then NoSubQty for entries 0, 1 and 2 in turn. The last
            // pair, 0 and 8, is the same for both jobs.
            Assert.Equal(new[] { sub501, noSub501, sub502, noSub502, 0, 8 }, new[] { 0, 1, 2 }.SelectMany(i => new[] { (decimal)entries[i]["F_QX_SubQty"], (decimal)entries[i]["F_QX_NoSubQty"] }));
            // The second list's first entry reads 40 in both jobs.
            Assert.Equal(40m, (decimal)lists[1]["FEntity"][0]["F_QX_NoSubQty"]);
        }

        [Fact]
        public void GcfbfksqdApprovalWritesDateAndAmountIntoThePlanRowsOfItsSubcontract()
        {
            JsonNode rows = Run("GcfbfksqdApproval")["forms"]["QX_PM_MonPaymentPlan"][0]["FEntity"];
            // DateTime values serialise as ISO text with a midnight time, so the expected dates
            // carry "T00:00:00".
            Assert.Equal("2026-03-05T00:00:00", (string)rows[0]["F_QX_BalanceDate"]);
            Assert.Equal(5000m, (decimal)rows[0]["F_QX_BalanceAmount"]);
            Assert.Equal("2026-03-06T00:00:00", (string)rows[1]["F_QX_BalanceDate"]);
            Assert.Equal(800m, (decimal)rows[1]["F_QX_BalanceAmount"]);
            // The third plan row gets no amount and stays null.
            Assert.Null(rows[2]["F_QX_BalanceAmount"]);
        }

        [Fact]
        public void SubContractLoadFillsTheHeaderFromTheMainContract()
        {
            JsonNode bills = Run("SubContractLoad")["bills"];
            JsonNode bill = bills[0];
            Assert.Equal("FP01", (string)bill["F_QX_MainContractInvoiceType_Id"]);
            Assert.Equal("2026-12-31T00:00:00", (string)bill["F_QX_MainContractEndDate"]);
            Assert.Equal("张三", (string)bill["F_QX_Principal"]);
            Assert.Equal(1200000m, (decimal)bill["F_QX_MainContractSum"]);
            Assert.Equal("按月进度付款80%", (string)bill["F_QX_MainPaymentClause"]);
            // The second bill's main contract has no end date and no project.
            Assert.Equal(new[] { "FP02", null, null, "500000", "竣工后一次付清" }, new[] { "F_QX_MainContractInvoiceType_Id", "F_QX_MainContractEndDate", "F_QX_Principal", "F_QX_MainContractSum", "F_QX_MainPaymentClause" }.Select(key => bills[1][key]?.ToString()));
        }

        [Fact]
        public void SubPayBillTakesTheDefaultBankAccountAndTheMainContractTotals()
        {
            JsonNode bills = Run("SubPayBill")["bills"];
            // Three bank fields for each of the two bills are flattened in order. The second
            // bill's bank branch is expected null.
            Assert.Equal(new[] { "乙公司", "6222", "建行北京分行", "丙公司", "6228", null }, new[] { 0, 1 }.SelectMany(i => new[] { "BANKACCOUNTNAMET", "F_QX_ZH", "F_QX_KHH" }.Select(key => (string)bills[i][key])));
            // Five amounts per bill, so the first five values belong to bill 0 and the last five
            // to bill 1.
            Assert.Equal(new[] { 1200000m, 300000m, 250000m, 0, 0, 500000m, 100000m, 50000m, 0, 0 }, new[] { 0, 1 }.SelectMany(i => new[] { "F_QX_phtAmount", "F_QX_billamount", "F_QX_paysum", "F_QX_applyamount", "F_QX_Checksamount" }.Select(key => (decimal)bills[i][key])));
        }

        [Fact]
        public void SubTenderLoadLinksEachEntryAndTotalsTheNotSubcontractedAmount()
        {
            JsonNode bills = Run("SubTenderLoad")["bills"];
            // The entries of all bills are flattened in bill order, four in all.
            Assert.Equal(new[] { 501m, 501m, 502m, 503m }, bills.AsArray().SelectMany(bill => bill["FEntity"].AsArray()).Select(entry => (decimal)entry["F_QX_EntriyId"]));
            // One not-subcontracted total per bill.
            Assert.Equal(new[] { 150m, 70m }, bills.AsArray().Select(bill => (decimal)bill["F_QX_Nfbcbhj"]));
        }

        [Fact]
        public void SubbidValicatorRefusesAChangeBillThatChangesNothing()
        {
            JsonNode outcome = Run("SubbidPlugIn");
            // Single fails unless exactly one error is reported. Host drops the bill with the
            // error, so only BG002 is left in the output.
            Assert.Equal("保存失败，请填写新销售员,新毛利率，新预计成交金额，新预计成交日期，新跟储单成功率中至少一项。", (string)outcome["errors"].AsArray().Single());
            Assert.Equal("BG002", (string)outcome["bills"].AsArray().Single()["BillNo"]);
            // A blank new date counts as no change.
            Assert.Single(Run("SubbidPlugIn", scenario => scenario["bills"][0]["FEntity"][0]["F_QX_NewDate"] = null)["errors"].AsArray());
        }

        [Fact]
        public void YcRecGenCheckSavesAStockInInOrganisation101ForEachReceipt()
        {
            JsonNode stockIns = Run("YcRecGenCheck")["forms"]["STK_MISCELLANEOUS"];
            // The stock-ins are read from the form store, where each SaveData call adds one, one
            // per receipt in order.
            Assert.Equal(new[] { "CGSL0001", "CGSL0002" }, stockIns.AsArray().Select(bill => (string)bill["F_QX_SLBill"]));
            // Ids are compared as text.
            Assert.Equal("7", (string)stockIns[0]["FStockOrgId_Id"]);
            JsonNode entries = stockIns[0]["STK_MISCELLANEOUSENTRY"];
            Assert.Equal(new[] { "2001", "33", "7" }, new[] { "MATERIALID_ID", "FSTOCKID_ID", "OWNERID_ID" }.Select(key => (string)entries[0][key]));
            Assert.Equal(new[] { 5m, 3m }, entries.AsArray().Select(entry => (decimal)entry["FQty"]));
            Assert.Equal("2002", (string)entries[1]["MATERIALID_ID"]);
            Assert.Equal("32", (string)stockIns[1]["STK_MISCELLANEOUSENTRY"][0]["FSTOCKID_ID"]);
        }

        [Fact]
        public void YcRecGenCheckUpdatesTheReceivedQuantityOfEachLedgerEntry()
        {
            JsonNode ledger = Run("YcRecGenCheckLedger")["tables"]["T_QX_SBTZENTRY"];
            // Entries are in the table's order. 0 is what UpdateSBQty writes through nvl when no
            // approved, non-cancelled receipt matches an entry.
            Assert.Equal(new[] { 7m, 3m, 0m }, ledger.AsArray().Select(entry => (decimal)entry["F_QX_RECEIVEQTY"]));
        }
    }
}
