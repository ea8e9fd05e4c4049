/*
 * Pairs a Microsoft Graph meeting attendance report with its attendance records.
 */
using System.Collections.Generic;
using Microsoft.Graph;

public class VeldabexAttendanceReport
{
    public MeetingAttendanceReport meetingAttendanceReport { get; set; }
    public List<AttendanceRecord> attendanceRecords { get; set; }
}
