/*
 * Holds an invoice as raw bytes and as a parsed FatturaOrdinaria, with its FluentValidation
 * outcome.
 */
using FatturaElettronica.Ordinaria;
using FluentValidation.Results;
using System.Collections.Generic;

namespace LanraTec
{
    public class FatturaResult
    {
        public byte[] Fattura { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns a list.
        /// </summary>
        public IList<ValidationFailure> Errors { get; set; }
        public FatturaOrdinaria FatturaClass { get; set; }
    }
}
