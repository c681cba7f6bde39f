# Українська
btn-pairing-code = { $plugin }: код сполучення
alert-pairing-none = Код сполучення ще не отримано від сервера.
alert-pairing-code = Код сполучення: { $code }
alert-pairing-well = Термінал сполучено.
