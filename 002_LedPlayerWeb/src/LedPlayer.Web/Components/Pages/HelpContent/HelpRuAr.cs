namespace LedPlayer.Web.Components.Pages.HelpContent;

// No Russian or Arabic help text exists yet: like Spanish, these cultures show the English guide.
public class HelpRu : HelpEn { }

public class HelpAr : HelpEn { }
