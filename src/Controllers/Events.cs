/*
 * Enumerations for the profile-editing screens: mapping events, both button clicks and the
 * matching actions, which navigation buttons a screen shows, navigation events, a value-mapping
 * load event, and the modes for copying a sync profile.
 */
namespace synchronizer.Controllers
{
    public enum MappingEvents
    {
        Init,
        AddMappingButtonClicked,
        RemoveMappingButtonClicked,
        EditMappingButtonClicked,
        DefaultMappingButtonClicked,
        SetFallbackFromJiraToTfsClicked,
        SetFallbackFromTfsToJiraClicked,
        AddMapping,
        RemoveMapping,
        SetFallbackFromJiraToTfs,
        SetFallbackFromTfsToJira,
        UpdateMappingDirection
    }

    public enum ProfileScreenButtons
    {
        NextBack,
        NextBackTest,
        OnlyNext,
        OnlyBack,
        OnlySave,
        None
    }

    public enum NavigationEvents
    {
        NextButtonClicked,
        SaveButtonClicked,
        BackButtonClicked,
        TestButtonClicked,
        ActivateView
    }

    public enum ValueMappingEvents
    {
        MappingDataLoaded
    }

    /// <summary>
    /// None means no copy is made; the other two members copy the profile as a TFS repository or as
    /// a Git repository.
    /// </summary>
    public enum CopySyncProfileMode
    {
        None,
        CopyAsTfsRepository,
        CopyAsGitRepository
    }
}
