using System.Net.Sockets;
using System.Text.Json;
using Bribenia.Helpers;
using Bribenia.Models;
using System.Windows;

namespace Bribenia.Services;

/// <summary>Instantánea atómica de generación y disponibilidad MCP.</summary>
internal readonly record struct McpContextSnapshot(Guid Generation, bool Available);

/// <summary>Vista inmutable tomada de una única generación del contexto MCP.</summary>
internal readonly record struct McpContextVisual(Guid Generation, bool Available, bool SoloGuardado);
