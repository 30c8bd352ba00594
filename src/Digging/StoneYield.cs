using System;
using System.Globalization;
using Terraform.Patches;

namespace Terraform.Digging
{
    // The stone a dig drops, as a running balance in cubic metres times the rate.
    // Pickaxe carving (Surface, UndergroundTunnel, OpenHoleDeepen) pays for the volume it removes.
    // Hoe level and smooth never pay (only the pickaxe yields stone), but ground they fill is charged,
    // so the balance goes negative and later digs repay it before stone drops again: otherwise
    // filling a dig back in and digging it again would mint stone.
    // Hoe raise is not charged: the game already takes its cost as a piece requirement.
    public static class StoneYield
    {
        public static float ReadBalance(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return 0f;
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float balance)) return 0f;
            return float.IsFinite(balance) ? balance : 0f;
        }

        public static string WriteBalance(float balance)
        {
            return balance.ToString("R", CultureInfo.InvariantCulture);
        }

        public static float Accrue(float balance, DigMode mode, float solidRemoved, float stonePerCubicMeter)
        {
            if (!(stonePerCubicMeter > 0f) || !float.IsFinite(solidRemoved)) return balance;

            switch (mode)
            {
                case DigMode.Surface:
                case DigMode.UndergroundTunnel:
                case DigMode.OpenHoleDeepen:
                    return balance + Math.Max(0f, solidRemoved) * stonePerCubicMeter;
                case DigMode.Level:
                case DigMode.Smooth:
                    return balance + Math.Min(0f, solidRemoved) * stonePerCubicMeter;
                default:
                    return balance;
            }
        }

        // Whole stones leave the balance; the fraction (or a debt) stays for the next dig.
        public static int TakeWholeStones(ref float balance)
        {
            if (!(balance >= 1f)) return 0;
            int whole = (int)Math.Min(Math.Floor(balance), int.MaxValue);
            balance -= whole;
            return whole;
        }
    }
}
