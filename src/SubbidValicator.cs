/*
 * Rejects a bill of change type "2" that asks for no real change. Such a bill must give a
 * salesman, or at least one new value that differs from its current value. Each bill that fails
 * gets one fatal error on F_QX_NewSalesMan, and the other bills go on being checked.
 */
using System;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    public class SubbidValicator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Null or empty input adds no errors.
            if (dataEntities == null || dataEntities.Length == 0) return;
            foreach (var item in dataEntities)
            {
                var F_QX_NewSalesMan = item.DataEntity["F_QX_NewSalesMan"];
                var F_QX_Decimal = item.DataEntity["F_QX_Decimal"];
                var F_QX_NewGrossProfitRate = item.DataEntity["F_QX_NewGrossProfitRate"];
                var FEstimateIncome = item.DataEntity["FEstimateIncome"];
                var F_QX_NewAmount = item.DataEntity["F_QX_NewAmount"];
                var FDealDate = item.DataEntity["FDealDate"];
                var F_QX_NewDate = item.DataEntity["F_QX_NewDate"];
                var FBillSuccessRate = item.DataEntity["FBillSuccessRate"];
                var F_QX_NewSuccessRate = item.DataEntity["F_QX_NewSuccessRate"];
                var F_QX_ChangType = item.DataEntity["F_QX_ChangType"];
                // Other change types pass without checks. Under type "2", any non-null new
                // salesman passes, even if it equals the current one.
                if (Convert.ToString(F_QX_ChangType) == "2")
                {
                    // Values are compared as strings; an empty new value, like an empty salesman,
                    // counts as no change.
                    if (F_QX_NewSalesMan == null
                        && (F_QX_NewGrossProfitRate == null || Convert.ToString(F_QX_Decimal) == Convert.ToString(F_QX_NewGrossProfitRate))
                        && (F_QX_NewAmount == null || Convert.ToString(FEstimateIncome) == Convert.ToString(F_QX_NewAmount))
                        && (F_QX_NewDate == null || Convert.ToString(F_QX_NewDate) == Convert.ToString(FDealDate))
                        && (F_QX_NewSuccessRate == null || Convert.ToString(FBillSuccessRate) == Convert.ToString(F_QX_NewSuccessRate))
                        )
                    {
                        // For example, F_QX_Decimal 0.25 with F_QX_NewGrossProfitRate 0.25 and
                        // every other new field empty gives this error, while a new rate of 0.30
                        // lets the bill pass. The error carries the bill's Id and its index in the
                        // batch.
                        ValidationErrorInfo resultInfo = new ValidationErrorInfo("F_QX_NewSalesMan", Convert.ToString(item.DataEntity["Id"]), item.DataEntityIndex, 0, "请填写变更内容。", "保存失败，请填写新销售员,新毛利率，新预计成交金额，新预计成交日期，新跟储单成功率中至少一项。", "保存失败", ErrorLevel.FatalError);
                        validateContext.AddError(item, resultInfo);
                    }
                }

            }
        }
    }
}
