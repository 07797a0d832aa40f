using System;

namespace testwebsv
{
	public class SampleSetEnvironmentVariable
	{
        // Sets the variable in this process, so that the process started next inherits it
        public static void SetEnvironmentVariableEx(string key, string value)
        {
            Environment.SetEnvironmentVariable(key, value);
        }
	}
}
