/*
 * Defines license states and the reasons a trial may be blocked.
 */
namespace Selvabex.Lisanslama;

public enum LisansDurumu
{
    Lisansli,
    Deneme,
    DenemeBitti,
    HenuzKurulmadi
}

public enum DenemeEngeli
{
    Yok,
    SureDoldu,
    InternetGerekli,
    SaatYanlis,
    SanalMakine
}
