// Stand-in for the code protector's runtime that the protected CommonHelper files call: its hidden
// string table and its start-up hooks. The strings stay hidden: each call returns "#" and the number
// it was given, and each hook does nothing. Compiled into CommonHelper (TaskBarUtil is partial).
namespace aopWpo5KIUQYalLD2q
{
    internal static class qVU62Kgh82qnvQdg0g
    {
        internal static object kjytHdusCS(int id)
        {
            return "#" + id;
        }
    }
}

namespace wklBF0RreB9tEispEB
{
    internal static class xiUQ4QbjNho6DoDcMP
    {
        internal static void kLjw4iIsCLsZtxc4lksN0j()
        {
        }
    }
}

namespace X67ktOTiaTP8vRm2Dl
{
    internal static class SL08PUadUKoPVBUlWB
    {
        internal static void em3sFwWzOYPJB()
        {
        }
    }
}

namespace CommonHelper
{
    public partial class TaskBarUtil
    {
        private static void eDVwcmm1byMcIH8SEmY(object instance)
        {
        }
    }
}
