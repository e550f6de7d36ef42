// ArgumentValidator is ElteLix.Library's; this alias lets the callers in this assembly,
// which name it without a namespace, use that one class.
global using ArgumentValidator = ElteLix.Library.ArgumentValidator;
