/*
 * Callbacks the hosting application supplies to the server: collect messages, write the log and
 * show its interface.
 */
namespace BriviNor
{
	public interface IBriviNor
	{
		void AddMessage(string message);
        void Log();
        string ShowGUI();
	}
}
