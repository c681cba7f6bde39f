# English
btn-pairing-code = { $plugin }: pairing code
alert-pairing-none = The pairing code has not been received from the server yet.
alert-pairing-code = Pairing code: { $code }
alert-pairing-well = The terminal is paired.
