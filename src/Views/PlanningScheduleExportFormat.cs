using System.Windows;
using System.Windows.Controls;
using Bribenia.Models;
using Bribenia.Services;

#pragma warning disable CS0108

namespace Bribenia.Views;

/// <summary>Qué formato eligió la persona exportando la alternativa en curso.</summary>
internal enum PlanningScheduleExportFormat
{
    ReportExcel,
    ExchangeExcel,
    ExchangeCsv
}
