/*
 * Maps each HandicapType value to the label shown to players, with a switch expression that
 * returns a fixed string per case. Some labels differ from the member names: NoLegs becomes "No
 * Legs" and Introvert becomes "Introverted".
 */
using UnityEngine;
using GameNetcodeStuff;

namespace HandicappedCompany
{
    public static class HandicapExtensions
    {
        public static string GetDisplayName(this HandicapType handicap)
        {
            // Any value without a case, including an integer cast to HandicapType outside the
            // listed members, falls through to "None" instead of throwing.
            return handicap switch
            {
                HandicapType.Blind => "Blind",
                HandicapType.Deaf => "Deaf",
                HandicapType.Mute => "Mute",
                HandicapType.NoLegs => "No Legs",
                HandicapType.Illiterate => "Illiterate",
                HandicapType.Introvert => "Introverted",
                HandicapType.Extrovert => "Extroverted",
                HandicapType.Weighty => "Weighty",
                HandicapType.Weak => "Weak",
                HandicapType.Paranoid => "Paranoid",
                HandicapType.Hyperactive => "Hyperactive",
                HandicapType.Talkative => "Talkative",
                HandicapType.Drunk => "Drunk",
                HandicapType.Butterfingers => "Butterfingers",
                HandicapType.Narcoleptic => "Narcoleptic",
                HandicapType.BrokenVisor => "Broken Visor",
                HandicapType.Lobotomy => "Lobotomy",
                HandicapType.Depression => "Depression",
                _ => "None"
            };
        }
    }
}
