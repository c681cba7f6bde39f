# Русский
btn-pairing-code = { $plugin }: код привязки
alert-pairing-none = Код привязки ещё не получен от сервера.
alert-pairing-code = Код привязки: { $code }
alert-pairing-well = Терминал привязан.
