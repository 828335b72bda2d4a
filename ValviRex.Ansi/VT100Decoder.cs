/*
 * Handles commands decoded from a terminal stream. It answers a status request with a byte
 * response, turns 't' parameters into a cursor position or a size, ignores some commands and
 * forwards the rest. It also keeps a list of subscribed clients, which the virtual report methods
 * ask in turn and the update methods notify.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ValviRex.Ansi.Decoder.Interfaces;

internal class xlwpm : xlwpi, IVT100Decoder
{
    protected override bool wojxm(char character)
    {
        // Space and '=' are always accepted. Every other character is decided by jjsukj.jjstxe.
        if (character == ' ' || character == '=')
            return true;
        return jjsukj.jjstxe(this, character);
    }

    protected override void wojxl(byte command, string parameters)
    {
        switch ((char)(command))
        {
            // device attributes
            case ('c'):
                jjsukk.jjstxe(this);
                break;

            // Report device status
            case ('n'):
            {
                // operating enabled depending on requested parameter
                if (jjstzb.jjstxe(parameters, xlwpn.tqusk(18425)))
                {
                    // The status passes through jjsudd.jjstxe by ref, so it is handled as an int
                    // rather than as the enum value.
                    int status = (int)jjsukl.jjstxe(this);
                    var statusText = jjsudd.jjstxe(ref status);

                    // The buffer holds two fixed leading bytes, one byte per character of the
                    // status text and one trailing byte. It is sized as jjstyf.jjstxe of the text
                    // plus three.
                    byte[] response = new byte[2 + jjstyf.jjstxe(statusText) + 1];
                    int position = 0;
                    response[position++] = 27;
                    response[position++] = 91;

                    var text = statusText;
                    for (int index = 0; index < jjstyf.jjstxe(text); index++)
                    {
                        var character = jjsude.jjstxe(text, index);
                        // Each char is cast straight to a byte, so only its low 8 bits are kept.
                        response[position++] = (byte)character;
                    }

                    response[position] = 110;
                    jjsudf.jjstxe(this, response);
                }
                else
                    // otherwise forward the request
                    jjsukm.jjstxe(this, command, parameters);
            }
                break;

            case (')'):
            case ('r'):
                jjstzb.jjstxe(parameters, "");
                break;

            case ('t'):

                // Parameters are split on ';' and parts[0] selects the operation. The two values
                // after it must both parse, or the command is dropped.
                var parts = jjsucw.jjstxe(parameters, new[] { ';' });
                var operation = parts[0];
                if (jjstzb.jjstxe(operation, xlwpn.tqusk(17626)))
                {
                    int x = 0;
                    int y = 0;
                    if (parts.Length < 3 || !jjsucj.jjstxe(parts[1], ref x) || !jjsucj.jjstxe(parts[2], ref y))
                        return;
                    jjsukn.jjstxe(this, new Point(x, y));
                }
                else if (jjstzb.jjstxe(operation, xlwpn.tqusk(17480)))
                {
                    int height = 0;
                    int width = 0;
                    // For this operation the first value is the height and the second is the
                    // width. For example, "op;24;80" gives Size(80, 24).
                    if (parts.Length < 3 || !jjsucj.jjstxe(parts[1], ref height) || !jjsucj.jjstxe(parts[2], ref width))
                        return;
                    jjsuko.jjstxe(this, new Size(width, height));
                }

                break;

            // These two commands are consumed here without any effect and are not forwarded.
            case ('!'):
            case ('('):
                break;

            default:
                jjsukm.jjstxe(this, command, parameters);
                break;
        }
    }

    /// <summary>
    /// Returns the answer of the first subscribed client only, because the loop returns on its
    /// first pass. With no clients, it returns the xlwpn.tqusk(17743) text.
    /// </summary>
    protected virtual string ReportDeviceId()
    {
        foreach (var client in clients)
        {
            return client.ReportDeviceId(this);
        }

        return xlwpn.tqusk(17743);
    }

    protected virtual DeviceStatus ReportDeviceStatus()
    {
        // Clients are asked in subscription order, and the first answer other than Unknown wins.
        // With no clients, or only Unknown answers, the result is Failure.
        foreach (var client in clients)
        {
            var status = client.ReportDeviceStatus(this);
            if (status != DeviceStatus.Unknown)
                return status;
        }

        return DeviceStatus.Failure;
    }

    protected virtual void UpdateTerminalSize(Size size)
    {
        // Every subscribed client is notified, in subscription order.
        foreach (var client in clients)
            client.UpdateTerminalSize(this, size);
    }

    protected virtual void UpdateCursorPosition(Point position)
    {
        foreach (var client in clients)
            client.UpdateCursorPosition(this, position);
    }


    /// <summary>
    /// A client is added to both mruwu and clients, and UnSubscribe removes it from both.
    /// Subscribing the same client twice adds it twice, so it is notified twice, and a single
    /// UnSubscribe removes only one of the entries.
    /// </summary>
    void IVT100Decoder.Subscribe(IVT100DecoderClient client)
    {
        mruwu.Add(client);
        clients.Add(client);
    }

    void IVT100Decoder.UnSubscribe(IVT100DecoderClient client)
    {
        clients.Remove(client);
        mruwu.Remove(client);
    }


    private readonly List<IVT100DecoderClient> clients = jjsuky.jjstxe();
}
