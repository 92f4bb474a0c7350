/*
 * Marks a member with a flags bank number, which is 1 when the constructor argument is left out.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core {
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class TimeHistoryFlagsBank : Attribute {
        public UInt32 Bank = 1;

        public TimeHistoryFlagsBank(uint bank = 1) {
            this.Bank = bank;
        }
    }
}
