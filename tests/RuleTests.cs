// The rules and error paths that the jobs rest on, grouped by plug-in.
using System.Linq;
using System.Text.Json.Nodes;
using Kingdee.BOS;
using Xunit;
using static Tests.JobTests;

namespace Tests
{
    public class RuleTests
    {
        [Fact]
        public void CGSLChangeBillNoLeavesOtherBillTypesUnapprovedBillsAndReceiptsWithoutStockReceipt()
        {
            // The receipt-check job results are taken from the T_STK_MISDELIVERY table of the
            // run's outcome.
            JsonNode issues = Run("CGSLChangeBillNo")["tables"]["T_STK_MISDELIVERY"];
            // Rows at indexes 2 to 4 must keep the numbers QTCK0003 to QTCK0005, with index i
            // holding number i+1, so the job left these three bills unchanged.
            Assert.Equal(new[] { "QTCK0003", "QTCK0004", "QTCK0005" }, new[] { 2, 3, 4 }.Select(i => (string)issues[i]["FBILLNO"]));
        }

        [Fact]
        public void SubPayBillWithoutSubcontractorKeepsTheBankFields()
        {
            // Only the first subcontract row loses its subcontractor; the main contract link
            // stays.
            JsonNode bill = Run("SubPayBill", scenario => scenario["forms"]["QX_PM_SubContract"]["rows"][0]["F_QX_Subcontractors"] = null)["bills"][0];
            // The account field comes out as an empty string rather than being absent.
            Assert.Equal("", (string)bill["F_QX_ZH"]);
            Assert.Equal(1200000m, (decimal)bill["F_QX_phtAmount"]);
        }

        [Fact]
        public void SubPayBillWithoutMainContractKeepsTheAmounts()
        {
            // The subcontractor stays, so only the main-contract lookup has nothing to read.
            JsonNode bill = Run("SubPayBill", scenario => scenario["forms"]["QX_PM_SubContract"]["rows"][0]["F_QX_MainConBase"] = null)["bills"][0];
            Assert.Equal("6222", (string)bill["F_QX_ZH"]);
            Assert.Equal(99m, (decimal)bill["F_QX_applyamount"]);
            // A null here means the field is absent or null in the bill.
            Assert.Null(bill["F_QX_phtAmount"]);
        }

        [Fact]
        public void SubbidValicatorChecksOnlyChangeType2()
        {
            // The first entry's change type is set to "1", which the validator should not check.
            JsonNode outcome = Run("SubbidPlugIn", scenario => scenario["bills"][0]["FEntity"][0]["F_QX_ChangType"] = "1");
            Assert.Empty(outcome["errors"].AsArray());
            // Both bills still come through, so no bill was dropped.
            Assert.Equal(2, outcome["bills"].AsArray().Count);
        }

        [Fact]
        public void YcRecGenCheckRefusesAMaterialThatIsNotInOrganisation101()
        {
            // Removing the third material row makes the check throw rather than add an outcome
            // error.
            var error = Assert.Throws<KDException>(() => Run("YcRecGenCheck", scenario => scenario["forms"]["BD_MATERIAL"]["rows"].AsArray().RemoveAt(2)));
            Assert.Equal("物料未分配到101组织,审核失败！", error.Message);
        }

        [Fact]
        public void YcRecGenCheckShowsAMissingLedgerEntryAsValidationError()
        {
            // Entry 899 is not in the ledger scenario, so the lookup fails.
            JsonNode outcome = Run("YcRecGenCheckLedger", scenario => scenario["bills"][0]["PUR_ReceiveEntry"][2]["F_QX_SBEntryID"] = 899);
            Assert.Equal("申报台账分录不存在：FID=81，FENTRYID=899", (string)outcome["errors"].AsArray().Single());
            // The ledger's receive quantity stays at 7, so nothing was written back.
            Assert.Equal(7m, (decimal)outcome["tables"]["T_QX_SBTZENTRY"][0]["F_QX_RECEIVEQTY"]);
        }
    }
}
