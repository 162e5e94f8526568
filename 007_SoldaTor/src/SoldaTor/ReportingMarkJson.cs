/*
 * Shape of one element in a ReportingMarks.json array.
 */
namespace SoldaTor;

public class ReportingMarkJson
{
    public string identifier;
    public string[] reportingMarks;
}
