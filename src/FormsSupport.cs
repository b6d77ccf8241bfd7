/*
 * Provides the loading screen content for each desktop page. ForPage maps a page name to a
 * profile: a subtitle, status messages to rotate, placeholder summary and section labels, and
 * whether filters show. DesktopLoadingProgress steps once through a profile's status messages and
 * stops on the last one. DesktopCatalogFilter decides whether a catalog entry passes the search
 * text and the enabled-state choice. None of these types uses Windows Forms, so they can be
 * exercised without a window.
 */
namespace FenveTra.Desktop;

/// <summary>
/// Contenu de chargement affiché pendant la récupération initiale des données d'une page.
/// L'état est indépendant de Windows Forms pour rester vérifiable sans ouvrir de fenêtre.
/// </summary>
public sealed record DesktopLoadingProfile(
    string Description,
    IReadOnlyList<string> StatusMessages,
    IReadOnlyList<string> SummaryLabels,
    IReadOnlyList<string> SectionLabels,
    bool ShowFilters = false);

/// <summary>
/// Avance entre plusieurs messages pendant un long chargement, sans inventer d'étape terminée.
/// </summary>
public sealed class DesktopLoadingProgress
{
    /// <summary>
    /// The list is stored by reference as passed and is checked only once, in the constructor.
    /// </summary>
    private readonly IReadOnlyList<string> _messages;
    /// <summary>
    /// Starts at 0 and only ever increases, and stays between 0 and Count - 1.
    /// </summary>
    private int _index;

    public DesktopLoadingProgress(IReadOnlyList<string> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // Refusing an empty list or any null or whitespace entry guarantees that CurrentMessage
        // always has text to display.
        if (messages.Count == 0 || messages.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Au moins un message de chargement non vide est requis.", nameof(messages));

        _messages = messages;
    }

    /// <summary>
    /// Indexing is safe because the constructor requires at least one message and Advance never
    /// moves past the last one.
    /// </summary>
    public string CurrentMessage => _messages[_index];

    public bool Advance()
    {
        // Progress does not wrap around. With three messages, Advance returns true twice, then
        // false on every later call while the third message stays current.
        if (_index >= _messages.Count - 1)
            return false;

        _index++;
        return true;
    }
}

/// <summary>
/// Fournit des états de chargement contextuels et stables pour chaque page Desktop.
/// </summary>
public static class DesktopLoadingExperience
{
    /// <summary>
    /// 12,000 milliseconds, that is 12 seconds.
    /// </summary>
    public const int RecoveryHintAfterMilliseconds = 12_000;

    /// <summary>
    /// Each list is wrapped with Array.AsReadOnly, so callers holding a profile cannot change its
    /// labels through it. The optional showFilters flag defaults to false, as in the record.
    /// </summary>
    private static DesktopLoadingProfile Profile(
        string description,
        string[] messages,
        string[] summaries,
        string[] sections,
        bool showFilters = false) => new(description, Array.AsReadOnly(messages), Array.AsReadOnly(summaries), Array.AsReadOnly(sections), showFilters);

    /// <summary>
    /// The switch compares names exactly, with ordinal case-sensitive matching, so a key must be
    /// spelled exactly as in the navigation list, including the typographic apostrophe in "Équipes
    /// d’agents" and "Journal d’audit". Each call builds a new profile. Every arm, the default
    /// included, supplies three status messages, four summary labels and four section labels. Any
    /// other name reaches the default arm, which puts the name in the description: "Agenda" gives
    /// "Préparation de votre espace « Agenda »."
    /// </summary>
    public static DesktopLoadingProfile ForPage(string pageName) => pageName switch
    {
        "Tableau de bord" => Profile(
            "Une vue claire de vos projets, assistants et activité récente.",
            ["Actualisation des indicateurs…", "Préparation de l’activité récente…", "Mise en place de votre espace de travail…"],
            ["Profils disponibles", "Projets suivis", "Approbations", "Activité récente"],
            ["Progression des projets", "Activité récente", "Répartition des agents", "Documents récents"]),

        "Chat IA" => Profile(
            "Préparation de vos conversations et des assistants auxquels vous avez accès.",
            ["Connexion sécurisée à votre espace IA…", "Chargement des conversations…", "Préparation de la discussion…"],
            ["Conversations", "Assistant sélectionné", "Pièces jointes", "Références"],
            ["Vos conversations", "Discussion sélectionnée", "Réponses de l’assistant", "Votre message"]),

        "Toolsets & Skills" => Profile(
            "Vérification des capacités, des autorisations et des connecteurs disponibles.",
            ["Lecture des capacités autorisées…", "Vérification des connecteurs…", "Organisation de vos intégrations…"],
            ["Toolsets", "Skills", "Plugins", "Connecteurs MCP"],
            ["Capacités disponibles", "Outils actifs", "Plugins autorisés", "Connecteurs approuvés"],
            showFilters: true),

        "Paramètres" => Profile(
            "Chargement du compte, de la sécurité, des appareils et de vos préférences.",
            ["Vérification de vos appareils…", "Chargement des préférences du compte…", "Finalisation de vos paramètres…"],
            ["Votre compte", "Sécurité", "Appareils actifs", "Préférences"],
            ["Compte et profil", "Sécurité du compte", "Appareils de confiance", "Apparence et voix"]),

        "Base de connaissances" => Profile(
            "Préparation des documents, des index et des outils de recherche.",
            ["Lecture des documents de votre espace…", "Vérification de l’index…", "Préparation de la recherche…"],
            ["Documents", "Documents indexés", "Indexation", "Espace disponible"],
            ["Documents de l’espace", "État de l’index", "Sources récentes", "Recherche dans la base"],
            showFilters: true),

        "Mes Agents" => Profile(
            "Chargement des profils et des autorisations de votre espace.",
            ["Lecture des profils accessibles…", "Mise à jour des équipes liées…", "Préparation des cartes agents…"],
            ["Profils accessibles", "Équipes", "Projets", "Exécutions récentes"],
            ["Profils spécialisés", "Activité récente", "Équipes associées", "Suggestions"],
            showFilters: true),

        "Équipes d’agents" => Profile(
            "Préparation des groupes, des agents participants et des projets liés.",
            ["Chargement des équipes…", "Vérification des agents disponibles…", "Organisation des groupes…"],
            ["Équipes", "Agents mobilisés", "Projets associés", "Activité récente"],
            ["Groupes de travail", "Agents participants", "Projets associés", "Activité récente"],
            showFilters: true),

        "Notifications" => Profile(
            "Actualisation des événements importants de votre espace.",
            ["Lecture des notifications…", "Vérification des éléments non lus…", "Préparation du fil d’activité…"],
            ["Notifications", "Non lues", "Aujourd’hui", "Alertes"],
            ["Activité récente", "À consulter", "Événements de sécurité", "Préférences de notification"],
            showFilters: true),

        "Facturation" => Profile(
            "Chargement de votre plan, de vos échéances et des factures disponibles.",
            ["Lecture de votre abonnement…", "Vérification des échéances…", "Préparation de vos factures…"],
            ["Plan actuel", "Prochaine échéance", "Factures", "Paiements"],
            ["Votre abonnement", "Factures disponibles", "Paiements récents", "Coordonnées de paiement"]),

        "Projets" => Profile(
            "Mise à jour des projets et de leur progression.",
            ["Chargement des projets…", "Lecture des avancements…", "Préparation des projets récents…"],
            ["Projets", "En cours", "À réviser", "Terminés"],
            ["Projets suivis", "Progression", "Activité récente", "Équipe du projet"],
            showFilters: true),

        "Kanban" => Profile(
            "Chargement des tâches et de leurs responsables.",
            ["Lecture des colonnes…", "Synchronisation des tâches…", "Préparation de votre tableau…"],
            ["À faire", "En cours", "En revue", "Terminées"],
            ["À faire", "En cours", "En revue", "Terminées"],
            showFilters: true),

        "Automatisations" => Profile(
            "Vérification des automatisations autorisées et de leurs prochaines exécutions.",
            ["Chargement des tâches planifiées…", "Vérification des autorisations…", "Préparation du calendrier…"],
            ["Automatisations", "Actives", "En pause", "Prochain run"],
            ["Tâches planifiées", "Prochaines exécutions", "Historique récent", "État du service"]),

        "Approbations" => Profile(
            "Recherche des demandes qui attendent votre décision.",
            ["Lecture des demandes…", "Vérification des échéances…", "Préparation de la file de décision…"],
            ["En attente", "Approuvées", "Refusées", "Aujourd’hui"],
            ["À examiner", "Décisions récentes", "Demandes expirées", "Historique"],
            showFilters: true),

        "Utilisateurs" => Profile(
            "Chargement des comptes, des plans et des droits de votre organisation.",
            ["Lecture des utilisateurs…", "Vérification des droits et limites…", "Préparation de l’administration…"],
            ["Utilisateurs", "Actifs", "Suspendus", "Plans"],
            ["Comptes de l’organisation", "Plans et échéances", "Agents attribués", "Activité récente"],
            showFilters: true),

        "Paiements à valider" => Profile(
            "Préparation des justificatifs et décisions de paiement en attente.",
            ["Chargement des justificatifs…", "Vérification des montants…", "Préparation de la file de validation…"],
            ["À vérifier", "Approuvés", "Refusés", "Documents"],
            ["Paiements en attente", "Justificatifs", "Décisions récentes", "Informations de virement"]),

        "Licence" => Profile(
            "Vérification des limites de votre espace et de l’état de la licence.",
            ["Lecture de votre licence…", "Vérification des limites…", "Préparation des informations du plan…"],
            ["État", "Utilisateurs", "Agents", "Échéance"],
            ["Licence de l’organisation", "Limites d’usage", "Fonctionnalités disponibles", "Renouvellement"]),

        "Journal d’audit" => Profile(
            "Chargement des événements de sécurité et des actions de l’organisation.",
            ["Lecture du journal…", "Vérification de la période…", "Préparation des filtres d’audit…"],
            ["Événements", "Aujourd’hui", "Utilisateurs", "Actions sensibles"],
            ["Événements récents", "Actions d’administration", "Connexions", "Export du journal"],
            showFilters: true),

        "Documents" => Profile(
            "Chargement sécurisé des fichiers de votre organisation.",
            ["Lecture de vos documents…", "Préparation des fichiers récents…", "Finalisation de la bibliothèque…"],
            ["Documents", "Stockage", "Récents", "Partagés"],
            ["Fichiers récents", "Documents de l’organisation", "Téléversement", "Partage sécurisé"],
            showFilters: true),

        _ => Profile(
            $"Préparation de votre espace « {pageName} ».",
            ["Connexion sécurisée à votre espace…", "Synchronisation des données…", "Préparation de vos outils…"],
            ["Espace", "Éléments", "Activité", "État"],
            ["Vue d’ensemble", "Éléments récents", "Activité", "Actions disponibles"])
    };
}

/// <summary>Filtre de catalogue Toolsets/Skills testable indépendamment de la page Windows Forms.</summary>
public static class DesktopCatalogFilter
{
    public static bool Matches(string query, int stateFilter, string name, string description, bool? enabled)
    {
        // Value 1 keeps only enabled entries and 2 only disabled ones. Any other value, including
        // 0, keeps everything, so an entry whose state is unknown (null) passes only that case.
        var stateMatched = stateFilter switch
        {
            1 => enabled == true,
            2 => enabled == false,
            _ => true
        };
        // The state test runs first, so the text search is skipped for entries already excluded.
        if (!stateMatched) return false;
        // Trim requires a non-null query. A query that is empty or only spaces matches every entry
        // of the chosen state. Otherwise the trimmed text must appear, ignoring case, in the name
        // or the description: " mail " with filter 1 matches an enabled "Mailer" but not one whose
        // state is null.
        var normalized = query.Trim();
        return normalized.Length == 0 || name.Contains(normalized, StringComparison.OrdinalIgnoreCase) || description.Contains(normalized, StringComparison.OrdinalIgnoreCase);
    }
}
