/*
 * Holds every fixed text of the interface in one dictionary and fills its named placeholders on
 * request. T looks a key up and returns the key itself when it is absent. Otherwise it replaces
 * each {name} with the matching argument, formatted under the invariant culture. Callers build
 * some keys from a prefix and a value, so every value they can produce needs its own entry here,
 * or the raw key is shown.
 */
using System.Globalization;

namespace ElvaVik.Core;

/// <summary>
/// The texts the staff sees, in French. Keys are built by the code ("mode." + mode, "reasons." +
/// reason…), so an unknown key comes back as itself and callers can tell it was not found.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Filled with index initializers, which call the setter, so a repeated key silently keeps its
    /// last text instead of failing at startup. Lookups are ordinal and case-sensitive. Keys built
    /// elsewhere include "slideshow." plus a plan's SubKey, "override." plus SubKey and "ui.visit_"
    /// plus a phase. Placeholder names inside braces must match the names callers pass, since
    /// nothing checks them.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
    {
        ["api.error"] = "Le serveur a refusé la demande ({status}).",
        ["customer.unknown"] = "Un client",

        ["gifts.code_invalid"] = "Un code cadeau compte 9 chiffres.",
        ["gifts.code_unknown"] = "Aucun cadeau ne correspond à ce code.",
        ["gifts.code_status_delivered"] = "Ce cadeau a déjà été remis : {gift}",
        ["gifts.code_status_refused"] = "Ce cadeau a été refusé : {gift}",
        ["gifts.code_status_expired"] = "Ce code a expiré : {gift}",
        ["gifts.code_status_cancelled"] = "Ce cadeau a été annulé : {gift}",
        ["gifts.code_status_unknown"] = "Ce code ne peut pas être remis.",
        ["gifts.delivered"] = "Cadeau remis : {gift}",
        ["gifts.refused"] = "Cadeau refusé : {gift}",

        ["install.failed"] = "L'installation n'a pas abouti : {error}\nL'application fonctionne quand même.",
        ["uninstall.confirm"] = "Désinstaller Dratator de cet ordinateur ?",
        ["uninstall.done"] = "Dratator a été désinstallé.",

        ["mode.offline"] = "Écran hors ligne",
        ["mode.unpaired"] = "Écran non appairé",
        ["mode.unpaid"] = "Abonnement impayé",
        ["mode.blocked"] = "Affichage bloqué",
        ["mode.display"] = "Écran d'affichage",
        ["mode.off"] = "Écran éteint",
        ["mode.game"] = "Jeu en cours : {game}",
        ["mode.game_starting"] = "Jeu en cours de lancement",
        ["mode.loyalty"] = "Fidélité : QR de {amount} affiché",
        ["mode.loyalty_plain"] = "Fidélité : QR affiché",
        ["mode.override"] = "Diffusion forcée : {name} jusqu'à {until}",
        ["mode.slideshow"] = "Diaporama",
        ["mode.slideshow_program"] = "Diaporama : {program}",
        ["mode.summary"] = "{online} en ligne · {games} en jeu · {off} éteint(s)",

        ["reasons.offline"] = "hors ligne",
        ["reasons.unpaired"] = "non appairé",
        ["reasons.unpaid"] = "abonnement impayé",
        ["reasons.blocked"] = "affichage bloqué",
        ["reasons.visit_waiting"] = "une visite fidélité est en cours",
        ["reasons.unknown"] = "indisponible",

        ["screens.none"] = "Aucun écran",

        ["toast.credit_undone"] = "Crédit annulé.",
        ["toast.credited"] = "{name} a gagné {count} point(s) · solde {balance}",
        ["toast.forbidden"] = "Action non autorisée.",
        ["toast.game_skipped"] = "{screen} : {reason}",
        ["toast.game_started"] = "Jeu lancé sur {count} écran(s)",
        ["toast.game_stopped"] = "Jeu arrêté sur {count} écran(s)",
        ["toast.loyalty_cancelled"] = "Visite annulée.",
        ["toast.loyalty_started"] = "QR affiché pour {amount}",
        ["toast.network"] = "Serveur injoignable. Vérifiez la connexion.",
        ["toast.nothing"] = "Aucun écran disponible pour cette action.",
        ["toast.override_started"] = "Diffusion forcée sur {count} écran(s) jusqu'à {until}",
        ["toast.override_stopped"] = "Diffusion forcée arrêtée sur {count} écran(s)",
        ["toast.qr_expired"] = "Le client n'a pas terminé à temps.",
        ["toast.qr_not_scanned"] = "Le QR n'a pas été scanné à temps.",
        ["toast.qr_opened"] = "Le client a scanné le QR.",
        ["toast.rate_limit"] = "Trop de demandes : réessayez dans {seconds} s.",
        ["toast.resumed"] = "Diaporama relancé sur {count} écran(s)",
        ["toast.server"] = "Le serveur a rencontré une erreur. Réessayez.",
        ["toast.turned_off"] = "{count} écran(s) éteint(s)",
        ["toast.undo"] = "Annuler",

        ["slideshow.none"] = "Aucun écran en ligne",
        ["slideshow.on"] = "Éteindre les écrans ({count})",
        ["slideshow.all_off"] = "Rallumer le diaporama",
        ["slideshow.games"] = "Reprendre le diaporama ({count} en jeu)",
        ["slideshow.loyalty"] = "Reprendre le diaporama ({count} en fidélité)",
        ["slideshow.some_off"] = "Reprendre le diaporama ({count} éteint(s))",

        ["override.none"] = "Aucun écran joignable",
        ["override.idle"] = "Aucune diffusion forcée",
        ["override.active"] = "Diffusion forcée sur {count} écran(s) jusqu'à {until}",

        ["ui.all_screens"] = "Tous les écrans",
        ["ui.custom"] = "Autre durée (minutes)",
        ["ui.deliver"] = "Remettre",
        ["ui.expired"] = "Votre session a expiré : reconnectez-vous.",
        ["ui.gift"] = "{name} demande : {gift}",
        ["ui.gift_title"] = "Demande de cadeau",
        ["ui.live"] = "● En direct",
        ["ui.minutes"] = "{count} min",
        ["ui.minutes_invalid"] = "Durée invalide : de 1 à 1440 minutes.",
        ["ui.pending"] = "{count} demande(s) en attente",
        ["ui.points"] = "{count} point(s)",
        ["ui.polling"] = "○ Actualisation périodique",
        ["ui.presentation"] = "Présentation de {name} à l'écran",
        ["ui.random_game"] = "Jeu au hasard",
        ["ui.read_only_tag"] = "(lecture seule)",
        ["ui.refuse"] = "Refuser",
        ["ui.request"] = "{gift} · {name} · {code}",
        ["ui.tonight"] = "Jusqu'à ce soir",
        ["ui.visit_qr"] = "QR affiché · {seconds} s",
        ["ui.visit_not_scanned"] = "QR expiré, non scanné",
    };

    /// <summary>The text of a key, each {name} replaced by the argument of that name.</summary>
    public static string T(string key, params (string Name, object Value)[] args)
    {
        // An unknown key is returned unchanged and its arguments are ignored, so T("mode.x")
        // yields "mode.x".
        if (!Table.TryGetValue(key, out var text))
        {
            return key;
        }

        // Arguments are applied in order, and each one replaces every occurrence of its
        // placeholder. A placeholder with no argument stays in the text as written, and an
        // argument with no placeholder changes nothing.
        foreach (var (name, value) in args)
        {
            // Invariant formatting keeps numbers independent of the machine's culture: 12.5
            // becomes "12.5" even on a French system, and a null value becomes an empty string.
            // For example, T("ui.points", ("count", 3)) gives "3 point(s)".
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        return text;
    }
}
