/*
 * Lists the handicaps a player can receive; None marks a round without one.
 */
namespace HandicappedCompany;

public enum HandicapType
{
    None,
    Blind,
    Deaf,
    Mute,
    NoLegs,
    Illiterate,
    Introvert,
    Extrovert,
    Weighty,
    Weak,
    Paranoid,
    Hyperactive,
    Talkative,
    Drunk,
    Butterfingers,
    Narcoleptic,
    BrokenVisor,
    Lobotomy,
    Depression,
}
