/*
 * Makes the shared ManageEmojiAsImages behaviour a PDF command through ICommandPdf. It adds only
 * the logger and helper it forwards to the base.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using MdExplorer.Abstractions.Models;
using MdExplorer.Features.Utilities;
using MdExplorer.Features.Interfaces;

namespace MdExplorer.Features.Commands.pdf
{
    public class ManageEmojiAsImagesPdf : ManageEmojiAsImages, ICommandPdf
    {
        public ManageEmojiAsImagesPdf(ILogger<ManageEmojiAsImagesPdf> logger, IHelper helper)
            : base(logger, helper)
        {

        }
    }
}
