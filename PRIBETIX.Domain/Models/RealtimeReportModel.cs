/*
 * Realtime detection report; the constructor sets version 1 and an empty list, and the Model
 * subclass adds an email.
 */
using System.Collections.Generic;

namespace PRIBETIX.Domain.Models;

public class RealtimeReport
{
    public RealtimeReport()
    {
        ReportVersion = 1;
        DetectionObjects = [];
    }

    public int ReportVersion { get; set; }
    public List<DetectionObject> DetectionObjects { get; set; }
}

public class RealtimeReportModel : RealtimeReport
{
    public string Email { get; set; }
}
