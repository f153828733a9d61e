// Stand-in for the FatturaElettronica library (not served by any registry here), written from the callers
// (GenerateFile.cs, ImportXMLOnPrimaNota.cs): FluentValidation rules of the FatturaPA 1.2 format for the fields
// the callers set. Built-in rules keep FluentValidation's error codes; custom rules use the codes below.
using System;
using System.Collections.Generic;
using System.Linq;
using FatturaElettronica.Common;
using FatturaElettronica.Core;
using FatturaElettronica.Ordinaria;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiGenerali;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CedentePrestatore;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CessionarioCommittente;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.DatiTrasmissione;
using FluentValidation;
using Body = FatturaElettronica.Ordinaria.FatturaElettronicaBody.FatturaElettronicaBody;
using Header = FatturaElettronica.Ordinaria.FatturaElettronicaHeader.FatturaElettronicaHeader;

namespace FatturaElettronica
{
    /// <summary>Error codes of the custom rules and the format's code lists.</summary>
    internal static class CodiciFE
    {
        /// <summary>
        /// The library tags the checks that these custom rules make with the SdI numeric error
        /// codes. For example, it uses 00400 and 00401 for Natura against a zero or non-zero rate,
        /// and 00421 and 00422 for the summary tax and taxable amount. This stub uses these names
        /// instead, so callers matching on error codes see different values.
        /// </summary>
        internal const string CodiceNonAmmesso = "CodiceNonAmmesso";
        internal const string CodiceDestinatarioLunghezza = "CodiceDestinatarioLunghezza";
        internal const string RiepilogoImponibile = "RiepilogoImponibile";
        internal const string RiepilogoImposta = "RiepilogoImposta";
        internal const string NaturaAliquota = "NaturaAliquota";

        private static IEnumerable<string> Serie(string prefisso, int da, int a) =>
            Enumerable.Range(da, a - da + 1).Select(i => prefisso + i.ToString("00"));

        internal static readonly string[] FormatoTrasmissione = { "FPA12", "FPR12" };
        internal static readonly string[] TipoDocumento = Serie("TD", 1, 6).Concat(Serie("TD", 16, 29)).ToArray();
        internal static readonly string[] Natura =
        {
            "N1", "N2", "N2.1", "N2.2", "N3", "N3.1", "N3.2", "N3.3", "N3.4", "N3.5", "N3.6", "N4", "N5",
            "N6", "N6.1", "N6.2", "N6.3", "N6.4", "N6.5", "N6.6", "N6.7", "N6.8", "N6.9", "N7"
        };
        internal static readonly string[] RegimeFiscale = Serie("RF", 1, 19).ToArray();
        internal static readonly string[] TipoRitenuta = Serie("RT", 1, 6).ToArray();
        internal static readonly string[] CondizioniPagamento = Serie("TP", 1, 3).ToArray();
        internal static readonly string[] ModalitaPagamento = Serie("MP", 1, 23).ToArray();
    }

    /// <summary>Rules with short Italian messages.</summary>
    internal static class RegoleFE
    {
        internal static IRuleBuilderOptions<T, P> Obbligatorio<T, P>(this IRuleBuilder<T, P> rb) =>
            rb.NotEmpty().WithMessage("'{PropertyName}' è obbligatorio");

        internal static IRuleBuilderOptions<T, string> Max<T>(this IRuleBuilder<T, string> rb, int lunghezza) =>
            rb.MaximumLength(lunghezza).WithMessage("'{PropertyName}' supera i {MaxLength} caratteri");

        internal static IRuleBuilderOptions<T, string> Lunghezza<T>(this IRuleBuilder<T, string> rb, int min, int max) =>
            min == max
                ? rb.Length(min).WithMessage("'{PropertyName}' deve avere {MaxLength} caratteri")
                : rb.Length(min, max).WithMessage("'{PropertyName}' deve avere da {MinLength} a {MaxLength} caratteri");

        /// <summary>The value, when set, must be one of the codes.</summary>
        internal static IRuleBuilderOptions<T, string> InLista<T>(this IRuleBuilder<T, string> rb, params string[] codici) =>
            rb.Must(v => string.IsNullOrEmpty(v) || codici.Contains(v))
              .WithErrorCode(CodiciFE.CodiceNonAmmesso)
              .WithMessage("'{PropertyName}': codice '{PropertyValue}' non ammesso");

        /// <summary>Natura is required with a zero VAT rate and not allowed otherwise.</summary>
        internal static IRuleBuilderOptions<T, string> NaturaCoerente<T>(this IRuleBuilder<T, string> rb, Func<T, decimal> aliquota) =>
            rb.Must((x, natura) => (aliquota(x) == 0) == !string.IsNullOrEmpty(natura))
              .WithErrorCode(CodiciFE.NaturaAliquota)
              .WithMessage(x => aliquota(x) == 0
                  ? "'Natura' obbligatoria con aliquota IVA zero"
                  : "'Natura' ammessa solo con aliquota IVA zero");

        internal static bool Vuoto(string s) => string.IsNullOrEmpty(s);
    }

    /// <summary>
    /// In the library the validators are public classes that callers can build and run directly.
    /// Here they are internal and check only the fields listed in this file.
    /// </summary>
    internal class FatturaOrdinariaValidator : AbstractValidator<FatturaOrdinaria>
    {
        public FatturaOrdinariaValidator()
        {
            RuleFor(f => f.FatturaElettronicaHeader).Obbligatorio().SetValidator(new HeaderValidator());
            RuleFor(f => f.FatturaElettronicaBody).Obbligatorio();
            RuleForEach(f => f.FatturaElettronicaBody).SetValidator(new BodyValidator());
        }
    }

    // ---------------- Header ----------------

    internal class HeaderValidator : AbstractValidator<Header>
    {
        public HeaderValidator()
        {
            RuleFor(h => h.DatiTrasmissione).Obbligatorio().SetValidator(new DatiTrasmissioneValidator());
            RuleFor(h => h.CedentePrestatore).Obbligatorio().SetValidator(new CedentePrestatoreValidator());
            RuleFor(h => h.CessionarioCommittente).Obbligatorio().SetValidator(new CessionarioCommittenteValidator());
            RuleFor(h => h.TerzoIntermediarioOSoggettoEmittente)
                .ChildRules(t => t.RuleFor(x => x.DatiAnagrafici).SetValidator(new DatiAnagraficiValidator<DatiAnagrafici>(true)))
                .When(h => XmlFE.HaContenuto(h.TerzoIntermediarioOSoggettoEmittente));
            RuleFor(h => h.SoggettoEmittente).InLista("CC", "TZ");
        }
    }

    internal class DatiTrasmissioneValidator : AbstractValidator<DatiTrasmissione>
    {
        public DatiTrasmissioneValidator()
        {
            RuleFor(d => d.IdTrasmittente).Obbligatorio().SetValidator(new IdFiscaleIVAValidator());
            RuleFor(d => d.ProgressivoInvio).Obbligatorio().Max(10);
            RuleFor(d => d.FormatoTrasmissione).Obbligatorio().InLista(CodiciFE.FormatoTrasmissione);
            RuleFor(d => d.CodiceDestinatario).Obbligatorio();
            RuleFor(d => d.CodiceDestinatario)
                .Must((d, c) => RegoleFE.Vuoto(c) || c.Length == (d.FormatoTrasmissione == "FPA12" ? 6 : 7))
                .When(d => CodiciFE.FormatoTrasmissione.Contains(d.FormatoTrasmissione))
                .WithErrorCode(CodiciFE.CodiceDestinatarioLunghezza)
                .WithMessage(d => d.FormatoTrasmissione == "FPA12"
                    ? "'Codice Destinatario' deve avere 6 caratteri con formato FPA12"
                    : "'Codice Destinatario' deve avere 7 caratteri con formato FPR12");
            RuleFor(d => d.PECDestinatario).Lunghezza(7, 256).When(d => !RegoleFE.Vuoto(d.PECDestinatario));
        }
    }

    internal class IdFiscaleIVAValidator : AbstractValidator<IdFiscaleIVA>
    {
        public IdFiscaleIVAValidator()
        {
            RuleFor(i => i.IdPaese).Obbligatorio();
            RuleFor(i => i.IdPaese).Lunghezza(2, 2).When(i => !RegoleFE.Vuoto(i.IdPaese));
            RuleFor(i => i.IdCodice).Obbligatorio().Max(28);
        }
    }

    internal class AnagraficaValidator : AbstractValidator<Anagrafica>
    {
        public AnagraficaValidator()
        {
            RuleFor(a => a.Denominazione).Obbligatorio().When(a => RegoleFE.Vuoto(a.Nome) && RegoleFE.Vuoto(a.Cognome))
                .WithMessage("'Denominazione' oppure 'Nome' e 'Cognome' obbligatori");
            RuleFor(a => a.Denominazione).Empty().When(a => !RegoleFE.Vuoto(a.Nome) || !RegoleFE.Vuoto(a.Cognome))
                .WithMessage("'Denominazione' non ammessa insieme a 'Nome' e 'Cognome'");
            RuleFor(a => a.Nome).Obbligatorio().When(a => RegoleFE.Vuoto(a.Denominazione) && !RegoleFE.Vuoto(a.Cognome));
            RuleFor(a => a.Cognome).Obbligatorio().When(a => RegoleFE.Vuoto(a.Denominazione) && !RegoleFE.Vuoto(a.Nome));
            RuleFor(a => a.Denominazione).Max(80);
            RuleFor(a => a.Nome).Max(60);
            RuleFor(a => a.Cognome).Max(60);
            RuleFor(a => a.CodEORI).Lunghezza(13, 17).When(a => !RegoleFE.Vuoto(a.CodEORI));
        }
    }

    /// <summary>IdFiscaleIVA is required for cedente and terzo; the cessionario needs IdFiscaleIVA or CodiceFiscale.</summary>
    internal class DatiAnagraficiValidator<T> : AbstractValidator<T> where T : DatiAnagrafici
    {
        public DatiAnagraficiValidator(bool idFiscaleObbligatorio)
        {
            RuleFor(d => d.IdFiscaleIVA).Obbligatorio().SetValidator(new IdFiscaleIVAValidator())
                .When(d => idFiscaleObbligatorio || XmlFE.HaContenuto(d.IdFiscaleIVA));
            RuleFor(d => d.CodiceFiscale).Obbligatorio()
                .When(d => !idFiscaleObbligatorio && !XmlFE.HaContenuto(d.IdFiscaleIVA))
                .WithMessage("'IdFiscaleIVA' o 'Codice Fiscale' obbligatorio");
            RuleFor(d => d.CodiceFiscale).Lunghezza(11, 16).When(d => !RegoleFE.Vuoto(d.CodiceFiscale));
            RuleFor(d => d.Anagrafica).Obbligatorio().SetValidator(new AnagraficaValidator());
        }
    }

    internal class DatiAnagraficiCedenteValidator : DatiAnagraficiValidator<DatiAnagraficiCedentePrestatore>
    {
        public DatiAnagraficiCedenteValidator() : base(true)
        {
            RuleFor(d => d.RegimeFiscale).Obbligatorio().InLista(CodiciFE.RegimeFiscale);
        }
    }

    internal class SedeValidator : AbstractValidator<Sede>
    {
        public SedeValidator()
        {
            RuleFor(s => s.Indirizzo).Obbligatorio().Max(60);
            RuleFor(s => s.CAP).Obbligatorio();
            RuleFor(s => s.CAP).Matches("^[0-9]{5}$").When(s => !RegoleFE.Vuoto(s.CAP))
                .WithMessage("'CAP' deve avere 5 cifre");
            RuleFor(s => s.Comune).Obbligatorio().Max(60);
            RuleFor(s => s.Provincia).Lunghezza(2, 2).When(s => !RegoleFE.Vuoto(s.Provincia));
            RuleFor(s => s.Nazione).Obbligatorio();
            RuleFor(s => s.Nazione).Lunghezza(2, 2).When(s => !RegoleFE.Vuoto(s.Nazione));
        }
    }

    internal class CedentePrestatoreValidator : AbstractValidator<CedentePrestatore>
    {
        public CedentePrestatoreValidator()
        {
            RuleFor(c => c.DatiAnagrafici).Obbligatorio().SetValidator(new DatiAnagraficiCedenteValidator());
            RuleFor(c => c.Sede).Obbligatorio().SetValidator(new SedeValidator());
            RuleFor(c => c.IscrizioneREA).SetValidator(new IscrizioneREAValidator())
                .When(c => XmlFE.HaContenuto(c.IscrizioneREA));
            RuleFor(c => c.Contatti).ChildRules(v => v.RuleFor(x => x.Email).Max(256));
            RuleFor(c => c.RiferimentoAmministrazione).Max(20);
        }
    }

    internal class IscrizioneREAValidator : AbstractValidator<IscrizioneREA>
    {
        public IscrizioneREAValidator()
        {
            RuleFor(r => r.Ufficio).Obbligatorio();
            RuleFor(r => r.Ufficio).Lunghezza(2, 2).When(r => !RegoleFE.Vuoto(r.Ufficio));
            RuleFor(r => r.NumeroREA).Obbligatorio().Max(20);
            RuleFor(r => r.SocioUnico).InLista("SU", "SM");
            RuleFor(r => r.StatoLiquidazione).Obbligatorio().InLista("LS", "LN");
        }
    }

    internal class CessionarioCommittenteValidator : AbstractValidator<CessionarioCommittente>
    {
        public CessionarioCommittenteValidator()
        {
            RuleFor(c => c.DatiAnagrafici).Obbligatorio().SetValidator(new DatiAnagraficiValidator<DatiAnagrafici>(false));
            RuleFor(c => c.Sede).Obbligatorio().SetValidator(new SedeValidator());
        }
    }

    // ---------------- Body ----------------

    internal class BodyValidator : AbstractValidator<Body>
    {
        public BodyValidator()
        {
            RuleFor(b => b.DatiGenerali).Obbligatorio().SetValidator(new DatiGeneraliValidator());
            RuleFor(b => b.DatiBeniServizi).Obbligatorio().SetValidator(new DatiBeniServiziValidator());
            RuleForEach(b => b.DatiPagamento).SetValidator(new DatiPagamentoValidator());
        }
    }

    internal class DatiGeneraliValidator : AbstractValidator<DatiGenerali>
    {
        public DatiGeneraliValidator()
        {
            RuleFor(d => d.DatiGeneraliDocumento).Obbligatorio().SetValidator(new DatiGeneraliDocumentoValidator());
            RuleForEach(d => d.DatiOrdineAcquisto).SetValidator(new DatiDocumentoValidator<DatiOrdineAcquisto>());
            RuleForEach(d => d.DatiFattureCollegate).SetValidator(new DatiDocumentoValidator<DatiFattureCollegate>());
            RuleForEach(d => d.DatiDDT).SetValidator(new DatiDDTValidator());
        }
    }

    internal class DatiGeneraliDocumentoValidator : AbstractValidator<DatiGeneraliDocumento>
    {
        public DatiGeneraliDocumentoValidator()
        {
            RuleFor(d => d.TipoDocumento).Obbligatorio().InLista(CodiciFE.TipoDocumento);
            RuleFor(d => d.Divisa).Obbligatorio();
            RuleFor(d => d.Divisa).Lunghezza(3, 3).When(d => !RegoleFE.Vuoto(d.Divisa));
            RuleFor(d => d.Data).Obbligatorio();
            RuleFor(d => d.Numero).Obbligatorio().Max(20);
            RuleForEach(d => d.DatiRitenuta).SetValidator(new DatiRitenutaValidator());
            RuleFor(d => d.DatiBollo)
                .ChildRules(b => b.RuleFor(x => x.BolloVirtuale).Obbligatorio().InLista("SI"))
                .When(d => XmlFE.HaContenuto(d.DatiBollo));
            RuleForEach(d => d.Causale).Max(200);
        }
    }

    internal class DatiRitenutaValidator : AbstractValidator<DatiRitenuta>
    {
        public DatiRitenutaValidator()
        {
            RuleFor(r => r.TipoRitenuta).Obbligatorio().InLista(CodiciFE.TipoRitenuta);
            RuleFor(r => r.CausalePagamento).Obbligatorio().Max(2);
        }
    }

    internal class DatiDocumentoValidator<T> : AbstractValidator<T> where T : DatiDocumento
    {
        public DatiDocumentoValidator()
        {
            RuleFor(d => d.IdDocumento).Obbligatorio().Max(20);
            RuleFor(d => d.CodiceCommessaConvenzione).Max(100);
            RuleFor(d => d.CodiceCUP).Max(15);
            RuleFor(d => d.CodiceCIG).Max(15);
        }
    }

    internal class DatiDDTValidator : AbstractValidator<DatiDDT>
    {
        public DatiDDTValidator()
        {
            RuleFor(d => d.NumeroDDT).Obbligatorio().Max(20);
            RuleFor(d => d.DataDDT).Obbligatorio();
        }
    }

    internal class DatiBeniServiziValidator : AbstractValidator<DatiBeniServizi>
    {
        public DatiBeniServiziValidator()
        {
            RuleFor(d => d.DettaglioLinee).Obbligatorio();
            RuleForEach(d => d.DettaglioLinee).SetValidator(new DettaglioLineeValidator());
            RuleFor(d => d.DatiRiepilogo).Obbligatorio();
            RuleForEach(d => d.DatiRiepilogo).SetValidator(d => new DatiRiepilogoValidator(d));
        }
    }

    internal class DettaglioLineeValidator : AbstractValidator<DettaglioLinee>
    {
        public DettaglioLineeValidator()
        {
            RuleFor(l => l.NumeroLinea).InclusiveBetween(1, 9999)
                .WithMessage("'Numero Linea' deve essere tra 1 e 9999");
            RuleForEach(l => l.CodiceArticolo).ChildRules(c =>
            {
                c.RuleFor(x => x.CodiceTipo).Obbligatorio().Max(35);
                c.RuleFor(x => x.CodiceValore).Obbligatorio().Max(35);
            });
            RuleFor(l => l.Descrizione).Obbligatorio().Max(1000);
            RuleFor(l => l.UnitaMisura).Max(10);
            RuleForEach(l => l.ScontoMaggiorazione).ChildRules(s => s.RuleFor(x => x.Tipo).Obbligatorio().InLista("SC", "MG"));
            RuleFor(l => l.Natura).NaturaCoerente(l => l.AliquotaIVA).InLista(CodiciFE.Natura);
            RuleFor(l => l.RiferimentoAmministrazione).Max(20);
            RuleForEach(l => l.AltriDatiGestionali).ChildRules(a =>
            {
                a.RuleFor(x => x.TipoDato).Obbligatorio().Max(10);
                a.RuleFor(x => x.RiferimentoTesto).Max(60);
            });
        }
    }

    /// <summary>
    /// Summary checks against the lines of the same DatiBeniServizi: the taxable amount of the summaries
    /// with a given rate and Natura must equal the lines' PrezzoTotale (tolerance 1 euro, reported on the
    /// first such summary); the tax must be taxable × rate (tolerance 1 cent).
    /// </summary>
    internal class DatiRiepilogoValidator : AbstractValidator<DatiRiepilogo>
    {
        private const decimal TolleranzaImponibile = 1m;
        private const decimal TolleranzaImposta = 0.01m;
        private readonly DatiBeniServizi _beniServizi;

        public DatiRiepilogoValidator(DatiBeniServizi beniServizi)
        {
            _beniServizi = beniServizi;

            RuleFor(r => r.Natura).NaturaCoerente(r => r.AliquotaIVA).InLista(CodiciFE.Natura);
            RuleFor(r => r.ImponibileImporto)
                .Must((r, _) => ImponibileCoerente(r))
                .WithErrorCode(CodiciFE.RiepilogoImponibile)
                .WithMessage(r => $"'Imponibile Importo' diverso dalla somma delle linee con aliquota {r.AliquotaIVA:0.00} e stessa natura ({SommaLinee(r):0.00})");
            RuleFor(r => r.Imposta)
                .Must((r, imposta) => Math.Abs(imposta - ImpostaAttesa(r)) <= TolleranzaImposta)
                .WithErrorCode(CodiciFE.RiepilogoImposta)
                .WithMessage(r => $"'Imposta' diversa da imponibile per aliquota ({ImpostaAttesa(r):0.00})");
            RuleFor(r => r.EsigibilitaIVA).InLista("I", "D", "S");
            RuleFor(r => r.RiferimentoNormativo).Max(100);
        }

        private static decimal ImpostaAttesa(DatiRiepilogo r) =>
            Math.Round(r.ImponibileImporto * r.AliquotaIVA / 100, 2, MidpointRounding.AwayFromZero);

        private static bool StessaChiave(decimal aliquota, string natura, DatiRiepilogo r) =>
            aliquota == r.AliquotaIVA && (natura ?? "") == (r.Natura ?? "");

        private decimal SommaLinee(DatiRiepilogo r) =>
            (_beniServizi.DettaglioLinee ?? new List<DettaglioLinee>())
                .Where(l => l != null && StessaChiave(l.AliquotaIVA, l.Natura, r)).Sum(l => l.PrezzoTotale);

        private bool ImponibileCoerente(DatiRiepilogo r)
        {
            var gruppo = _beniServizi.DatiRiepilogo.Where(x => x != null && StessaChiave(x.AliquotaIVA, x.Natura, r)).ToList();
            if (!ReferenceEquals(gruppo.FirstOrDefault(), r)) return true;
            return Math.Abs(gruppo.Sum(x => x.ImponibileImporto) - SommaLinee(r)) <= TolleranzaImponibile;
        }
    }

    internal class DatiPagamentoValidator : AbstractValidator<DatiPagamento>
    {
        public DatiPagamentoValidator()
        {
            RuleFor(p => p.CondizioniPagamento).Obbligatorio().InLista(CodiciFE.CondizioniPagamento);
            RuleFor(p => p.DettaglioPagamento).Obbligatorio();
            RuleForEach(p => p.DettaglioPagamento).ChildRules(d =>
            {
                d.RuleFor(x => x.ModalitaPagamento).Obbligatorio().InLista(CodiciFE.ModalitaPagamento);
                d.RuleFor(x => x.IBAN).Lunghezza(15, 34).When(x => !RegoleFE.Vuoto(x.IBAN));
            });
        }
    }
}
