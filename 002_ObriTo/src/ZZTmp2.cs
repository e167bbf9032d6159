namespace ObriTo { public partial class CalvaBexSuit { void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {} } }
