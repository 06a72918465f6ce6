/*
 * Holds the state of one guest in a call. The record models one chat line as a Studyo flag, its
 * text and a timestamp. AramaKonuk gathers a guest's flags, chat lines and unread count, and its
 * setters are limited to the assembly.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace CynoBex.Core.Mixer;

/// <summary>Arama sohbetinde bir satır.</summary>
public sealed record AramaSohbetSatiri(bool Studyo, string Metin, DateTime Zaman);

/// <summary>Aramaya katılan konuk.</summary>
public sealed class AramaKonuk
{
    public required string Oda { get; init; }

    public bool Bagli { get; internal set; }

    public bool Yonetilebilir { get; internal set; }

    public string Kip { get; internal set; } = "video";

    public string Cihaz { get; internal set; } = "";

    public string Ad { get; internal set; } = "";

    public JsonObject? Aygit { get; internal set; }

    /// <summary>
    /// Readonly only fixes the list reference, so any caller can still add or remove lines.
    /// </summary>
    public readonly List<AramaSohbetSatiri> Sohbet = new();
    public int Okunmamis { get; internal set; }
    public bool Konusuyor { get; internal set; }
    public bool Yayinda { get; internal set; }
    internal long SonSohbet;
    internal string Oturum = "";
    internal Channel<string>? Abone;
}
