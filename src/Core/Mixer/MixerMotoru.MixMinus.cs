/*
 * Decides under _gateGercek which input's audio to open or close when the program or preview
 * changes, and records the watched input in duraklaNazimSelvabex. The chosen changes are applied
 * later, on the caller's synchronization context, after DuraklatAsync or GeciciUretilenAsync
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Selvabex.Konusma;

namespace CynoBex.Core.Mixer
{
    public sealed partial class MixerMotoru : IDisposable
    {
        private void MixMinusUygula()
        {
            // These are captured inside the lock so the continuations act on the decision taken
            // there.
            bool yeniAc = false, eskiKapa = false;
            Girdi? yeni = null, eski = null;
            lock (_gateGercek)
            {
                var program = Durum.Program;
                // With no preview, the program input is the one watched.
                var izleyen = Durum.Onizleme ?? Durum.Program;
                var prog = Durum.ProgramaCikan;
                if (izleyen is not null && izleyen.SesAcik)
                {
                    duraklaNazimSelvabex.Add(izleyen);
                    yeni = izleyen;
                    // With nothing on program, the watched input is muted at once instead of
                    // waiting.
                    if (program is null) { izleyen.SesAcik = false; }
                    else yeniAc = true; // iş async'e bırakıldı
                }
                if (prog is not null && program is not null)
                {
                    if (program == prog)
                    {
                        if (!prog.SesAcik)
                        {
                            duraklaNazimSelvabex.Remove(prog);
                            prog.SesAcik = true;
                        }
                    }
                    else
                    {
                        eski = prog;
                        eskiKapa = true; // aşağıda async
                    }
                }
            }

            void Uygula()
            {
                // Durum.Program is checked again because it may have changed while the task ran.
                if (yeniAc && ReferenceEquals(Durum.Program, yeni)) yeni!.SesAcik = true;
                if (eskiKapa && !ReferenceEquals(Durum.Program, eski)) eski!.SesAcik = false;
            }

            if (yeniAc && yeni is not null)
            {
                // FromCurrentSynchronizationContext throws without a current context, so this must
                // be called on one.
                DuraklatAsync(yeni).ContinueWith(_ => Uygula(),
                    TaskScheduler.FromCurrentSynchronizationContext());
            }
            if (eskiKapa && eski is not null)
            {
                GeciciUretilenAsync(false).ContinueWith(async _ =>
                {
                    // When yeniAc is set, the DuraklatAsync continuation already runs Uygula.
                    if (!yeniAc) Uygula();
                    // The old input is paused only if it is neither back on program nor used by an
                    // overlay.
                    if (!ReferenceEquals(Durum.Program, eski) &&
                        !Overlayler.Any(o => ReferenceEquals(o.Girdi, eski)))
                        await DuraklatAsync(eski);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
    }
}
