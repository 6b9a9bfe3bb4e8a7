/*
 * Builds cancel-penalty windows. One method moves a given penalty's window earlier by the agent's
 * prepayment deadline and appends it to a list. The other replaces a penalties set with one 100
 * percent penalty running from today.
 */
using System;
using System.Collections.Generic;

namespace HotelBookingEngine
{
    public static class CancelPolicy
    {
        public static void getCancelPolicyDeadLine(ref CancelPenaltyType penalty, Agent agent, DateTime start, DateTime end, string traceId, string source, ref List<CancelPenaltyType> penalties)
        {
            // Start is clamped to today. For a stay starting in 10 days, a deadline of 3 gives 7
            // days from now, and a deadline of 15 gives today.
            penalty.Start = start.AddDays(-agent.PrePaymentDeadline) > DateTime.Now.Date ? start.AddDays(-agent.PrePaymentDeadline) : DateTime.Now.Date;
            penalty.End = end.AddDays(-agent.PrePaymentDeadline);
            penalties.Add(penalty);
        }

        public static void getDefaultCancelPolicy(ref CancelPenaltiesType penalties, DateTime end)
        {
            CancelPenaltyType penalty = new CancelPenaltyType();
            penalty.AmountPercent = new AmountPercentType();
            penalty.AmountPercent.BasisType = AmountPercentTypeBasisType.Percent;
            penalty.AmountPercent.Percent = 100;
            penalty.Start = DateTime.Now.Date;
            penalty.End = end;
            penalties.CancelPenalties = new CancelPenaltyType[] { penalty };
        }
    }
}
