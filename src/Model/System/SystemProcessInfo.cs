/*
 * A process id paired with its command text, as an immutable record.
 */
namespace App.Model.System;

public record SystemProcessInfo(int Pid, string Command);
