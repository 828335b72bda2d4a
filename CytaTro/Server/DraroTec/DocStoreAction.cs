/*
 * Defines the document-store operations and maps each to its name; ToString returns the member
 * name for each defined value and "Unknown" for any other value.
 */
namespace CytaTro.Server.DraroTec
{
    public static class DocStoreAction
    {
        public enum Action
        {
            Unknown,
            GetList,
            Load,
            Save
        }

        public static string ToString(Action action)
        {
            switch (action)
            {
                case Action.Unknown:
                    return "Unknown";
                case Action.GetList:
                    return "GetList";
                case Action.Load:
                    return "Load";
                case Action.Save:
                    return "Save";
                // Reached only when an integer that matches no member is cast to Action.
                default:
            		return "Unknown";
            }
        }
    }
}
