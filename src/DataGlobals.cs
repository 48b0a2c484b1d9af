/*
 * Holds one process-wide, writable command timeout value, defaulting to 600.
 */
namespace CYMEVEL.Data.Common
{
    public class DataGlobals
    {
        public static int COMMAND_TIMEOUT = 600;
    }
}
